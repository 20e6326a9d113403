/*
 * Holds in-memory shapes for data read from Tableau Server: page counts from list responses, the
 * sign-in session, and workbooks with their views and tags. The connector fills these from parsed
 * responses and checks the session before each request. It uses the asset type names as its source
 * label and item type labels.
 */
using System;
using System.Collections.Generic;

namespace BiPortal.Classes.Connectors.TableauServer;

internal class Pagination {
	internal int PageNumber { get; set; }
	internal int PageSize { get; set; }
	internal int TotalAvailable { get; set; }
	/// <summary>
	/// An empty result still counts as one page. Otherwise the total rounds up, so 250 items at 100
	/// per page gives 3 pages.
	/// </summary>
	internal int TotalPages => TotalAvailable == 0 ? 1 : (int)Math.Ceiling((double)TotalAvailable / PageSize);
}

internal class LoginToken {
	internal string Token { get; set; }
	internal string UserId { get; set; }
	internal string SiteId { get; set; }
	internal string ContentUrl { get; set; }
	internal DateTime Expires { get; set; }

	internal LoginToken(string token, string userId, string siteId, string contentUrl) {
		Token = token;
		UserId = userId;
		SiteId = siteId;
		// The session is counted as valid for 240 minutes from the moment this object is built,
		// using local time.
		Expires = DateTime.Now.AddMinutes(240);
	}

	/// <summary>
	/// This returns true within ten minutes of that limit, for example at minute 231 of 240, and
	/// that triggers a new sign-in before the next request.
	/// </summary>
	internal bool Expiring() => DateTime.Now.AddMinutes(10) >= Expires;
}

internal class Workbook {
	internal string Id { get; set; }
	internal string Name { get; set; }
	internal string ContentUrl { get; set; }
	internal bool ShowTabs { get; set; }
	internal List<string> Tags { get; set; }
	internal List<View> Views { get; set; }

	internal Workbook() {
		Views = new List<View>();
		Tags = new List<string>();
	}
}

internal class View {
	internal string Id { get; set; }
	internal string Name { get; set; }
	internal string ContentUrl { get; set; }
}

public class AssetTypes {
	internal const string TabServ = "Tableau Server";
	internal const string Workbook = "Workbook";
	internal const string View = "View";
}
