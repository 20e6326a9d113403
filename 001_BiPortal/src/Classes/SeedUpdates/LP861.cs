/*
 * Upgrades the embedding libraries in two parts. First it replaces the stored PBI client resource
 * library and adds a companion models library. Then it refreshes each listed asset-type library
 * from disk, updating its data, filename and version "2.0.0" and saving per library. Rows not
 * found by their old filename are skipped.
 */
using System.Linq;
using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.Entities;

namespace BiPortal.Classes.SeedUpdates
{
    public class LP861 : ISeedUpdate
    {
        public string StoryId
        {
            get { return "LP861"; }
        }

        public void Run(BiPortalDbContext ctx)
        {
            UpdatePbiLibraries(ctx);
            UpgradeLibraries(ctx, "evrilia-portal.es5.min.js", "evrilia-portal.es5.min.js");
            UpgradeLibraries(ctx, "pbi-aod-dashboard.es5.min.js", "pbi-aod-dashboard.es5.min.js");
            UpgradeLibraries(ctx, "pbi-aod-qna.es5.min.js", "pbi-aod-qna.es5.min.js");
            UpgradeLibraries(ctx, "pbi-aod-report.es5.min.js", "pbi-aod-report.es5.min.js");
            UpgradeLibraries(ctx, "pbi-aod-tile.es5.min.js", "pbi-aod-tile.es5.min.js");
            UpgradeLibraries(ctx, "pbi-uod-dashboard.es5.min.js", "pbi-uod-dashboard.es5.min.js");
            UpgradeLibraries(ctx, "pbi-uod-qna.es5.min.js", "pbi-uod-qna.es5.min.js");
            UpgradeLibraries(ctx, "pbi-uod-report.es5.min.js", "pbi-uod-report.es5.min.js");
            UpgradeLibraries(ctx, "pbi-uod-tile.es5.min.js", "pbi-uod-tile.es5.min.js");
            UpgradeLibraries(ctx, "pbis-excel-report.es5.min.js", "pbis-excel-report.es5.min.js");
            UpgradeLibraries(ctx, "pbis-mobile-report.es5.min.js", "pbis-mobile-report.es5.min.js");
            UpgradeLibraries(ctx, "pbis-paginated-report.es5.min.js", "pbis-paginated-report.es5.min.js");
            UpgradeLibraries(ctx, "pbis-pbi-report.es5.min.js", "pbis-pbi-report.es5.min.js");
            UpgradeLibraries(ctx, "ssrs-mobile-report.es5.min.js", "ssrs-mobile-report.es5.min.js");
            UpgradeLibraries(ctx, "ssrs-paginated-report.es5.min.js", "ssrs-paginated-report.es5.min.js");
            // Here the old and new names differ. The existing row keeps its identity and only its
            // Filename changes, so later lookups must use the new name.
            UpgradeLibraries(ctx, "tableau-ad-view.es5.min.js", "tableau-sso-view.es5.min.js");
            UpgradeLibraries(ctx, "tableau-ad-workbook.es5.min.js", "tableau-sso-workbook.es5.min.js");
            UpgradeLibraries(ctx, "thoughtspot-pinboard.es5.min.js", "thoughtspot-pinboard.es5.min.js");
            UpgradeLibraries(ctx, "thoughtspot-visualization.es5.min.js", "thoughtspot-visualization.es5.min.js");
        }

        private void UpdatePbiLibraries(BiPortalDbContext ctx)
        {
            // Matches only the exact old versioned filename. Once the row is renamed below, a
            // rerun finds nothing, so a second models library is not added.
            var pbiLibrary = ctx.ResourceFiles.FirstOrDefault(x => x.Filename == "powerbi.2.7.1.min.js");
            if (pbiLibrary != null)
            {
                pbiLibrary.Data = FileTools.ReadBytesForFile("~/libraries/embedding/resource-libraries/powerbi-client.js");
                pbiLibrary.Filename = "powerbi-client.js";
                pbiLibrary.LoadGlobal = false;

                // The new library loads after every existing one. For example, a highest existing
                // LoadOrder of 4 gives it 5.
                var maxLoadOrder = ctx.ResourceFiles.Select(x => x.LoadOrder).DefaultIfEmpty(0).Max();

                var modelsLibrary = new ResourceFile
                {
                    Data = FileTools.ReadBytesForFile("~/libraries/embedding/resource-libraries/powerbi-models.js"),
                    Filename = "powerbi-models.js",
                    LoadOrder = maxLoadOrder + 1,
                    LoadGlobal = false,
                    MimeType = "text/javascript",
                    SourceSystemId = 1
                };
                ctx.ResourceFiles.Add(modelsLibrary);
                // One save covers both the rewritten client library and the added models library.
                ctx.SaveChanges();
            }
        }

        private void UpgradeLibraries(BiPortalDbContext ctx, string oldFilename, string newFileName)
        {
            var oldFile = ctx.AssetLibraries.FirstOrDefault(x => x.Filename == oldFilename);
            if (oldFile != null)
            {
                oldFile.Data = FileTools.ReadBytesForFile($"~/libraries/embedding/asset-type-libraries/{newFileName}");
                oldFile.Filename = newFileName;
                oldFile.Version = "2.0.0";
                ctx.SaveChanges();
            }
        }
    }
}
