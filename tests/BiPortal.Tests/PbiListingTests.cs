/*
 * Checks how PbiResponses turns Power BI JSON listings into portal items. GetAreaUrl gives the
 * area URL each parser builds item links under, while ids, names and embed URLs are taken from the
 * JSON. Tiles use their dashboard's Url as their area URL, so the dashboard and tile parsers
 * chain.
 */
using System.Linq;
using BiPortal.Classes.Connectors.Pbi;
using Xunit;

namespace BiPortal.Tests
{
    public class PbiListingTests
    {
        [Fact]
        public void ReportListingOfAWorkspaceBecomesReportItemsLinkedUnderTheWorkspace()
        {
            var areaUrl = PbiResponses.GetAreaUrl(AreaType.Workspace, "g1");
            var json = "{\"value\":[{\"id\":\"r1\",\"name\":\"Sales\",\"reportType\":\"PowerBIReport\",\"embedUrl\":\"https://app.powerbi.com/reportEmbed?reportId=r1&groupId=g1\"},"
                + "{\"id\":\"r2\",\"name\":\"Invoices\",\"reportType\":\"PaginatedReport\",\"embedUrl\":\"e2\"}]}";

            // Each report's Url is built from the workspace's area URL plus reports/ and its id,
            // giving .../groups/g1/reports/r1 here.
            var items = PbiResponses.GetReports(json, AreaType.Workspace, areaUrl).ToList();

            // The raw reportType is mapped to a display Type: PowerBIReport becomes Report and
            // PaginatedReport becomes Paginated Report, while ReportType keeps the raw value.
            Assert.Equal(new[] { "Report", "Paginated Report" }, items.Select(i => i.Type));
            Assert.Equal("https://app.powerbi.com/groups/g1/reports/r1", items[0].Url);
            Assert.Equal("https://app.powerbi.com/reportEmbed?reportId=r1&groupId=g1", items[0].EmbedUrl);
            Assert.Equal(("r2", "Invoices", "PaginatedReport"), (items[1].Id, items[1].Name, items[1].ReportType));
        }

        [Fact]
        public void AppTilesAreLinkedUnderTheirDashboard()
        {
            var dashboard = PbiResponses.GetDashboards("{\"value\":[{\"id\":\"d1\",\"displayName\":\"Board\",\"embedUrl\":\"e\"}]}", AreaType.App, PbiResponses.GetAreaUrl(AreaType.App, "a1")).Single();
            // The tile's link is the dashboard's Url followed by tiles/t1/infocus.
            var tile = PbiResponses.GetTiles("{\"value\":[{\"id\":\"t1\",\"title\":\"Revenue\",\"embedUrl\":\"te\"}]}", AreaType.App, dashboard.Url).Single();

            Assert.Equal("https://app.powerbi.com/groups/me/apps/a1/dashboards/d1", dashboard.Url);
            Assert.Equal(("t1", "Revenue", "Tile", "https://app.powerbi.com/groups/me/apps/a1/dashboards/d1/tiles/t1/infocus", AreaType.App),
                (tile.Id, tile.Name, tile.Type, tile.Url, tile.AreaType));
        }

        [Fact]
        public void DatasetsGiveOnlyTheKindsAskedForAndLeaveOutTheUsageMetricsModel()
        {
            var json = "{\"value\":[{\"id\":\"s1\",\"name\":\"Sales model\",\"qnaEmbedURL\":\"q1\"},{\"id\":\"s2\",\"name\":\"Dashboard Usage Metrics Model\",\"qnaEmbedURL\":\"q2\"}]}";

            // The first flag asks for Dataset items and the second for Q&A items. The usage
            // metrics model s2 is dropped either way, so qnaOnly holds one item and both holds
            // two, with Dataset first.
            var qnaOnly = PbiResponses.GetDatasets(json, "https://app.powerbi.com/groups/g1", false, true).ToList();
            var both = PbiResponses.GetDatasets(json, "https://app.powerbi.com/groups/g1", true, true).ToList();

            var qna = Assert.Single(qnaOnly);
            Assert.Equal(("s1", "Q&A", "q1", "https://app.powerbi.com/groups/g1/datasets/s1"), (qna.Id, qna.Type, qna.EmbedUrl, qna.Url));
            Assert.Equal(new[] { "Dataset", "Q&A" }, both.Select(i => i.Type));
        }
    }
}
