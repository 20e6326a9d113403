/*
 * Works out which Power BI item a URL points at and builds the GenerateToken request for it. The
 * constructor collects the group, dashboard, report, tile and dataset GUIDs. Each comes from the
 * embed URL's query string when present, otherwise from the item URL's path. GetTokenUrl fills in
 * a missing group id by searching the caller's workspaces and returns the REST URL for the item's
 * kind. GetTokenBody reads the row-level security parameters for that same kind. GetTokenUrl must
 * run first, because the group id it may set changes ItemType and so changes which parameter ids
 * GetTokenBody looks up.
 */
namespace BiPortal.Classes.EmbedApi.PbiAod
{
    #region Using Directives

    using BiPortal.Classes.Connectors.Pbi;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    using System;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;

    #endregion

    internal class AodGenerateTokenHelper
    {
        #region Constructor

        /// <summary>
        /// All ids are read here, once, and an id found in neither URL stays Guid.Empty. Each id is
        /// looked up on its own, so a URL can yield several. GroupQueryItemType then decides which
        /// one wins.
        /// </summary>
        internal AodGenerateTokenHelper(Uri itemUrl, Uri embedUrl)
        {
            ItemUrl = itemUrl;
            EmbedUrl = embedUrl;

            GroupId = GetItemId("groupId", AodMatchPatterns.Group);
            DashboardId = GetItemId("dashboardId", AodMatchPatterns.Dashboard);
            ReportId = GetItemId("reportId", AodMatchPatterns.Report);
            TileId = GetItemId("tileId", AodMatchPatterns.Tile);
            DatasetId = GetItemId("datasetId", AodMatchPatterns.Dataset);
        }

        #endregion

        #region Internal Properties

        private Uri ItemUrl { get; set; }
        private Uri EmbedUrl { get; set; }

        /// <summary>
        /// Guid.Empty means not found. GetTokenUrl may replace GroupId later; the other ids never
        /// change.
        /// </summary>
        private Guid GroupId { get; set; } = Guid.Empty;
        private Guid DashboardId { get; set; } = Guid.Empty;
        private Guid ReportId { get; set; } = Guid.Empty;
        private Guid TileId { get; set; } = Guid.Empty;
        private Guid DatasetId { get; set; } = Guid.Empty;

        #endregion

        /// <summary>
        /// Without a group id every case falls through to Dashboard.
        /// </summary>
        internal PbiAodItemType ItemType => GroupId == Guid.Empty ? PbiAodItemType.Dashboard : GroupQueryItemType;

        #region Internal Methods

        /// <summary>
        /// Example: an item URL .../groups/G/reports/R/... gives GroupId G and ReportId R, so
        /// ItemType is Report. The result is then .../groups/G/reports/R/GenerateToken. If the
        /// group search finds nothing, GroupId stays Guid.Empty and a dashboard URL is returned.
        /// </summary>
        internal async Task<string> GetTokenUrl(string accessToken)
        {
            // This is the only place GroupId changes after construction. It costs network requests
            // only when the URLs gave no group.
            if (GroupId == Guid.Empty)
            {
                GroupId = await GetGroupIdFromApi(accessToken);
            }

            switch (ItemType)
            {
                case PbiAodItemType.Tile:
                    return $"https://api.powerbi.com/v1.0/myorg/groups/{GroupId}/dashboards/{DashboardId}/tiles/{TileId}/GenerateToken";
                case PbiAodItemType.Dashboard:
                    return $"https://api.powerbi.com/v1.0/myorg/groups/{GroupId}/dashboards/{DashboardId}/GenerateToken";
                case PbiAodItemType.Report:
                    return $"https://api.powerbi.com/v1.0/myorg/groups/{GroupId}/reports/{ReportId}/GenerateToken";
                case PbiAodItemType.Dataset:
                    return $"https://api.powerbi.com/v1.0/myorg/groups/{GroupId}/datasets/{DatasetId}/GenerateToken";
                default:
                    throw new Exception("Could not determine what token URL to generate");
            }
        }

        /// <summary>
        /// Id of the parameter holding the use-RLS flag for the current kind. The three RLS id
        /// properties follow the same mapping, with Dataset using the pbi-aod-qna ids.
        /// </summary>
        private string UseRlsParamId
        {
            get
            {
                switch (ItemType)
                {
                    case PbiAodItemType.Tile:
                        return "pbi-aod-tile-1";
                    case PbiAodItemType.Dashboard:
                        return "pbi-aod-dashboard-1";
                    case PbiAodItemType.Report:
                        return "pbi-aod-report-1";
                    case PbiAodItemType.Dataset:
                        return "pbi-aod-qna-3";
                    default:
                        throw new Exception("Could not determine Item Type");
                }
            }
        }

        private string RlsDatasetParamId
        {
            get
            {
                switch (ItemType)
                {
                    case PbiAodItemType.Tile:
                        return "pbi-aod-tile-2";
                    case PbiAodItemType.Dashboard:
                        return "pbi-aod-dashboard-2";
                    case PbiAodItemType.Report:
                        return "pbi-aod-report-2";
                    case PbiAodItemType.Dataset:
                        return "pbi-aod-qna-4";
                    default:
                        throw new Exception("Could not determine Item Type");
                }
            }
        }

        private string RlsRolesParamId
        {
            get
            {
                switch (ItemType)
                {
                    case PbiAodItemType.Tile:
                        return "pbi-aod-tile-4";
                    case PbiAodItemType.Dashboard:
                        return "pbi-aod-dashboard-4";
                    case PbiAodItemType.Report:
                        return "pbi-aod-report-4";
                    case PbiAodItemType.Dataset:
                        return "pbi-aod-qna-5";
                    default:
                        throw new Exception("Could not determine Item Type");
                }
            }
        }

        /// <summary>
        /// Lists every workspace, then lists each workspace's dashboards, reports or datasets. It
        /// returns the first workspace holding an item whose Id equals the item id text, or
        /// Guid.Empty when none does. For a tile, it searches dashboards for the tile's dashboard
        /// id. With N workspaces this is up to N + 1 GET requests, and any non-success status
        /// throws.
        /// </summary>
        private async Task<Guid> GetGroupIdFromApi(string accessToken)
        {
            // Read before any request, while GroupId is still empty, so the kind comes only from
            // the ids found in the URLs.
            var itemId = GroupQueryItemId;

            var groupResponse = await EmbedHelpers.GetAsync<PBIResponse<PBIGroup>>("https://api.powerbi.com/v1.0/myorg/groups", accessToken);

            foreach (var group in groupResponse.Value)
            {
                var response = await EmbedHelpers.GetAsync<PBIResponse<PBIItem>>($"https://api.powerbi.com/v1.0/myorg/groups/{group.Id}/{GroupQueryEndpoint}", accessToken);

                foreach (PBIItem item in response.Value)
                {
                    // Compares against Guid.ToString(), which gives the lowercase hyphenated form,
                    // as text.
                    if (item.Id == itemId)
                    {
                        return Guid.Parse(group.Id);
                    }
                }
            }

            return Guid.Empty;
        }

        /// <summary>
        /// Without RLS, the body holds only AccessLevel View. A missing use-RLS parameter reads as
        /// false, so RLS is off unless the parameter is present and true. With RLS, the body adds
        /// one identity whose Username is the upn setting's value. Its datasets and roles come from
        /// the two list parameters. The upn setting must exist, or reading its Value throws.
        /// </summary>
        internal string GetTokenBody(List<EmbedSetting> settings, JArray paramValues)
        {
            var useRls = EmbedHelpers.GetParamValueAsType<bool>(paramValues, UseRlsParamId);
            if (!useRls)
            {
                var embedBody = new StandardEmbedBody();
                return JsonConvert.SerializeObject(embedBody);
            }
            else
            {
                var rlsEmbedBody = new RlsEmbedBody();
                // A missing list parameter gives null, which replaces the empty list RlsIdentity
                // starts with.
                var rlsDatasets = EmbedHelpers.GetParamValueAsTypes<List<string>>(paramValues, RlsDatasetParamId);
                var rlsRoles = EmbedHelpers.GetParamValueAsTypes<List<string>>(paramValues, RlsRolesParamId);

                var upn = EmbedHelpers.GetSetting(EmbedHelpers.UpnSettingName, settings);

                rlsEmbedBody.Identities.Add(new RlsIdentity { Username = upn.Value, Datasets = rlsDatasets, Roles = rlsRoles });

                return Newtonsoft.Json.JsonConvert.SerializeObject(rlsEmbedBody);
            }
        }

        /// <summary>
        /// Checks the query value first and the path regex second. For example, an embed URL with
        /// ?reportId=R overrides the report id in the item URL path. A query value goes straight to
        /// Guid.Parse, so a non-GUID value throws FormatException. Regex matches are already
        /// GUID-shaped. ItemUrl must be set, while EmbedUrl may be null.
        /// </summary>
        private Guid GetItemId(string parameter, string pattern)
        {
            var id = string.Empty;
            if (EmbedUrl != null)
            {
                id = EmbedHelpers.GetQueryStringValue(EmbedUrl.Query, parameter);
            }
            if (id == string.Empty)
            {
                //Get the id from the item url.
                id = EmbedHelpers.GetIdFromRegexPattern(ItemUrl.AbsoluteUri, pattern);
            }
            if (id != string.Empty)
            {
                var parsedId = Guid.Parse(id);
                return parsedId;
            }
            else
            {
                return Guid.Empty;
            }
        }

        #endregion

        /// <summary>
        /// The item's kind from its ids alone. The order of the checks matters, because a tile URL
        /// also contains a dashboard id.
        /// </summary>
        private PbiAodItemType GroupQueryItemType
        {
            get
            {
                if (TileId != Guid.Empty && DashboardId != Guid.Empty)
                    return PbiAodItemType.Tile;
                else if (DashboardId != Guid.Empty)
                    return PbiAodItemType.Dashboard;
                else if (ReportId != Guid.Empty)
                    return PbiAodItemType.Report;
                else if (DatasetId != Guid.Empty)
                    return PbiAodItemType.Dataset;
                else
                    return PbiAodItemType.Dashboard;
            }
        }

        /// <summary>
        /// Which collection the group search lists. A tile maps to dashboards because the search
        /// looks for the tile's dashboard.
        /// </summary>
        private string GroupQueryEndpoint
        {
            get
            {
                switch(GroupQueryItemType)
                {
                    case PbiAodItemType.Tile:
                        return "dashboards";
                    case PbiAodItemType.Dashboard:
                        return "dashboards";
                    case PbiAodItemType.Report:
                        return "reports";
                    case PbiAodItemType.Dataset:
                        return "datasets";
                    default:
                        throw new Exception("Could not determine Item Type");
                }
            }
        }

        /// <summary>
        /// The id the group search compares against, paired case by case with GroupQueryEndpoint.
        /// </summary>
        private string GroupQueryItemId
        {
            get
            {
                switch(GroupQueryItemType)
                {
                    case PbiAodItemType.Tile:
                        return DashboardId.ToString();
                    case PbiAodItemType.Dashboard:
                        return DashboardId.ToString();
                    case PbiAodItemType.Report:
                        return ReportId.ToString();
                    case PbiAodItemType.Dataset:
                        return DatasetId.ToString();
                    default:
                        throw new Exception("Could not determine Item Type");
                }
            }
        }
    }

    /// <summary>
    /// Each pattern captures the GUID after one path segment. The greedy leading .* makes the last
    /// such segment in the URL win. The \s? allows one whitespace character after the slash.
    /// Matching is case-insensitive, so upper-case hex also matches.
    /// </summary>
    internal class AodMatchPatterns
    {
        internal static string Group { get; set; } = @".*groups\/\s?([a-f0-9]{8}(?:-[a-f0-9]{4}){3}-[a-f0-9]{12})";
        internal static string Dashboard { get; set; } = @".*dashboards\/\s?([a-f0-9]{8}(?:-[a-f0-9]{4}){3}-[a-f0-9]{12})";
        internal static string Report { get; set; } = @".*reports\/\s?([a-f0-9]{8}(?:-[a-f0-9]{4}){3}-[a-f0-9]{12})";
        internal static string Dataset { get; set; } = @".*datasets\/\s?([a-f0-9]{8}(?:-[a-f0-9]{4}){3}-[a-f0-9]{12})";
        internal static string Tile { get; set; } = @".*tiles\/\s?([a-f0-9]{8}(?:-[a-f0-9]{4}){3}-[a-f0-9]{12})";
    }
}
