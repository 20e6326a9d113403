/*
 * Overwrites the bytes of twelve AssetLibraries rows and stamps each with version 1.1.0. Run calls
 * UpgradeLibraries once per script. Each call passes a path relative to ~/libraries/embedding/ and
 * the Filename used to find the row. Missing rows are skipped. Each match is saved on its own, so
 * a failure partway through leaves the earlier rows already upgraded.
 */
using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.Entities;
using System.Linq;

namespace BiPortal.Classes.SeedUpdates
{
    class PIEPB335A : ISeedUpdate
    {                
        public string StoryId
        {
            get { return "PIEPB335A"; }
        }

        public PIEPB335A()
        {
            
        }

        public void Run(BiPortalDbContext ctx)
        {
            // These four calls cover the pbi-uod scripts, the next four the pbi-aod scripts, then
            // two tableau-ad scripts and two thoughtspot scripts.
            UpgradeLibraries(ctx, "pbi-uod/pbi-uod-dashboard.es5.min.js", "pbi-uod-dashboard.es5.min.js");
            UpgradeLibraries(ctx, "pbi-uod/pbi-uod-qna.es5.min.js", "pbi-uod-qna.es5.min.js");
            UpgradeLibraries(ctx, "pbi-uod/pbi-uod-report.es5.min.js", "pbi-uod-report.es5.min.js");
            UpgradeLibraries(ctx, "pbi-uod/pbi-uod-tile.es5.min.js", "pbi-uod-tile.es5.min.js");

            UpgradeLibraries(ctx, "pbi-aod/pbi-aod-dashboard.es5.min.js", "pbi-aod-dashboard.es5.min.js");
            UpgradeLibraries(ctx, "pbi-aod/pbi-aod-qna.es5.min.js", "pbi-aod-qna.es5.min.js");
            UpgradeLibraries(ctx, "pbi-aod/pbi-aod-report.es5.min.js", "pbi-aod-report.es5.min.js");
            UpgradeLibraries(ctx, "pbi-aod/pbi-aod-tile.es5.min.js", "pbi-aod-tile.es5.min.js");

            UpgradeLibraries(ctx, "tableau-ad/tableau-ad-view.es5.min.js", "tableau-ad-view.es5.min.js");
            UpgradeLibraries(ctx, "tableau-ad/tableau-ad-workbook.es5.min.js", "tableau-ad-workbook.es5.min.js");

            UpgradeLibraries(ctx, "thoughtspot/thoughtspot-pinboard.es5.min.js", "thoughtspot-pinboard.es5.min.js");
            UpgradeLibraries(ctx, "thoughtspot/thoughtspot-visualization.es5.min.js", "thoughtspot-visualization.es5.min.js");
        }

        /// <summary>
        /// Only the first row with this Filename is updated, and path is appended unchanged. For
        /// example, "pbi-aod/pbi-aod-tile.es5.min.js" reads
        /// "~/libraries/embedding/pbi-aod/pbi-aod-tile.es5.min.js".
        /// </summary>
        public void UpgradeLibraries(BiPortalDbContext ctx, string path, string fileName)
        {
            var library = ctx.AssetLibraries.FirstOrDefault(x => x.Filename == fileName);
            if (library != null)
            {
                library.Data = FileTools.ReadBytesForFile("~/libraries/embedding/" + path);
                library.Version = "1.1.0";
                // Saving here, once per matched row, commits each library separately instead of in
                // one batch.
                ctx.SaveChanges();
            }
        }
    }
}
