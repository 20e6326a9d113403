/*
 * Holds the address and API key used to reach the BI portal.
 */
namespace BiPortal.Classes.Connectors.Ebip;

public class BiPortalConnectorConfig {
	public string? Url { get; set; }
	public string? ApiKey { get; set; }
}
