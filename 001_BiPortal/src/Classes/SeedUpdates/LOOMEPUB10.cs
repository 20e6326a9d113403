/*
 * Refreshes the Power BI client scripts stored in the database from files on disk. It first
 * reloads the powerbi-client.js and powerbi-models.js resource files, then four pbi-uod asset
 * library scripts tagged as version 2.1.0. Each row is looked up by filename, missing rows are
 * skipped, and each row found is saved at once.
 */
using BiPortal.Classes.Utils;
using BiPortal.Models;
using System.Linq;

namespace BiPortal.Classes.SeedUpdates
{
    public class LOOMEPUB10 : ISeedUpdate
    {
        public string StoryId => "LOOMEPUB10";

        public void Run(BiPortalDbContext ctx)
        {
            UpdatePbiUodFiles(ctx);
        }

        private void UpdatePbiUodFiles(BiPortalDbContext ctx)
        {
            // Resource files are reloaded before the asset libraries, and each step saves on its
            // own, so earlier steps stay committed if a later file read fails.
            UpdatePbiLibraries(ctx);

            UpgradeLibraries(ctx, "pbi-uod-dashboard.es5.min.js");
            UpgradeLibraries(ctx, "pbi-uod-qna.es5.min.js");
            UpgradeLibraries(ctx, "pbi-uod-report.es5.min.js");
            UpgradeLibraries(ctx, "pbi-uod-tile.es5.min.js");
        }

        private void UpgradeLibraries(BiPortalDbContext ctx, string fileName)
        {
            var pbiLibrary = ctx.AssetLibraries.FirstOrDefault(x => x.Filename == fileName);

            if (pbiLibrary != null)
            {
                pbiLibrary.Data = FileTools.ReadBytesForFile("~/libraries/embedding/asset-type-libraries/" + fileName);
                pbiLibrary.Filename = fileName;
                pbiLibrary.Version = "2.1.0";
                ctx.SaveChanges();
            }
        }

        private void UpdatePbiLibraries(BiPortalDbContext ctx)
        {
            var pbiLib = ctx.ResourceFiles.FirstOrDefault(x => x.Filename == "powerbi-client.js");
            if (pbiLib != null)
            {
                // Only Data is replaced; the filename, MIME type and version of resource rows stay
                // as they were.
                pbiLib.Data = FileTools.ReadBytesForFile("~/libraries/embedding/resource-libraries/powerbi-client.js");
                ctx.SaveChanges();
            }

            var pbiModels = ctx.ResourceFiles.FirstOrDefault(x => x.Filename == "powerbi-models.js");
            if (pbiModels != null)
            {
                pbiModels.Data = FileTools.ReadBytesForFile("~/libraries/embedding/resource-libraries/powerbi-models.js");
                ctx.SaveChanges();
            }
        }
    }
}
