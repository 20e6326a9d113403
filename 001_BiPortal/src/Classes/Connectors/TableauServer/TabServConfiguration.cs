/*
 * Holds the connector settings read from JSON. RestApiUrl appends the API path to the server URL.
 * ViewUrl uses the default-site path when ContentUrl is empty and a site-specific path otherwise.
 */
using System;

namespace BiPortal.Classes.Connectors.TableauServer; 

public class TabServConfiguration {
	public string ServerUrl { get; set; }
	public string RestApiUrl { get => ServerUrl + "/api/2.3"; }

	public bool UsePat { get; set; } = false;
	public string Username { get; set; }
	public string Password { get; set; }
	public string ContentUrl { get; set; }
	public bool SyncWorkbookTags { get; set; }

	public string ViewUrl { get => ContentUrl == String.Empty ? ServerUrl + "/#/views" : ServerUrl + "/#/site/" + ContentUrl + "/views"; }
}
