using System.Collections.Generic;
using System.Linq;
using BiPortal.Classes.Content;
using Newtonsoft.Json.Linq;

namespace BiPortal.Classes.Connectors.Pbi
{
    /// <summary>
    /// Reads the REST API's listings ({"value":[...]}) into formatted items. Links point at the
    /// item's page in the service, under the workspace or the app it was listed in.
    /// </summary>
    internal class PbiResponses
    {
        internal const string PaginatedReportType = "PaginatedReport";

        internal static IEnumerable<JToken> GetValues(string responseContent) => JObject.Parse(responseContent)["value"];

        internal static string GetAreaUrl(AreaType areaType, string areaId) =>
            areaType == AreaType.App ? $"{Paths.AppBaseUrl}/groups/me/apps/{areaId}" : $"{Paths.AppBaseUrl}/groups/{areaId}";

        internal static IEnumerable<FormattedItem> GetDashboards(string responseContent, AreaType areaType, string areaUrl) =>
            GetValues(responseContent).Select(v => new FormattedItem
            {
                Id = (string)v["id"],
                Name = (string)v["displayName"],
                Type = AssetTypes.Dashboard,
                Url = $"{areaUrl}/dashboards/{v["id"]}",
                EmbedUrl = (string)v["embedUrl"],
                AreaType = areaType
            });

        /// <summary>
        /// Paginated reports become the Paginated Report type; every other report is a Report.
        /// </summary>
        internal static IEnumerable<FormattedItem> GetReports(string responseContent, AreaType areaType, string areaUrl) =>
            GetValues(responseContent).Select(v => new FormattedItem
            {
                Id = (string)v["id"],
                Name = (string)v["name"],
                Type = (string)v["reportType"] == PaginatedReportType ? BuiltInAssetTypes.PaginatedReport : AssetTypes.Report,
                Url = $"{areaUrl}/reports/{v["id"]}",
                EmbedUrl = (string)v["embedUrl"],
                ReportType = (string)v["reportType"] ?? string.Empty,
                AreaType = areaType
            });

        internal static IEnumerable<FormattedItem> GetTiles(string responseContent, AreaType areaType, string dashboardUrl) =>
            GetValues(responseContent).Select(v => new FormattedItem
            {
                Id = (string)v["id"],
                Name = (string)v["title"],
                Type = AssetTypes.Tile,
                Url = $"{dashboardUrl}/tiles/{v["id"]}/infocus",
                EmbedUrl = (string)v["embedUrl"],
                AreaType = areaType
            });

        /// <summary>
        /// The service's own usage metrics models are left out. Each dataset gives a Dataset
        /// item, a Q&amp;A item, or both, with the same id.
        /// </summary>
        internal static IEnumerable<FormattedItem> GetDatasets(string responseContent, string areaUrl, bool datasets, bool qna) =>
            GetValues(responseContent)
                .Where(v => (string)v["name"] != AssetTypes.UsageModel)
                .SelectMany(v => new[]
                {
                    datasets ? new FormattedItem { Id = (string)v["id"], Name = (string)v["name"], Type = AssetTypes.Dataset, Url = $"{areaUrl}/datasets/{v["id"]}", EmbedUrl = string.Empty } : null,
                    qna ? new FormattedItem { Id = (string)v["id"], Name = (string)v["name"], Type = AssetTypes.QnA, Url = $"{areaUrl}/datasets/{v["id"]}", EmbedUrl = (string)v["qnaEmbedURL"] } : null
                })
                .Where(item => item != null);
    }
}
