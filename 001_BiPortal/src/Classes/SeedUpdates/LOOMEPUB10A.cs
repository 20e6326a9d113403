/*
 * Refreshes four stored embedding script libraries from files on disk. Run calls UpgradeLibraries
 * once for each library. Each call looks up the AssetLibraries row by filename. If the row exists,
 * the call replaces its bytes from the asset-type-libraries folder, sets the filename and version
 * "2.0.0", and saves at once.
 */
using System;
using System.Linq;
using System.Web;
using BiPortal.Models;
using BiPortal.Models.Entities;
using BiPortal.Classes.Security;
using BiPortal.Classes.Utils;

namespace BiPortal.Classes.SeedUpdates
{
    //BI embedding library updates
    public class LOOMEPUB10A : ISeedUpdate
    {
        public string StoryId
        {
            get { return "LOOMEPUB10A"; }
        }

        public void Run(BiPortalDbContext ctx)
        {
            UpgradeLibraries(ctx, "pbi-aod-dashboard.es5.min.js", "pbi-aod-dashboard.es5.min.js");
            UpgradeLibraries(ctx, "pbi-aod-qna.es5.min.js", "pbi-aod-qna.es5.min.js");
            UpgradeLibraries(ctx, "pbi-aod-report.es5.min.js", "pbi-aod-report.es5.min.js");
            UpgradeLibraries(ctx, "pbi-aod-tile.es5.min.js", "pbi-aod-tile.es5.min.js");
        }

        private void UpgradeLibraries(BiPortalDbContext ctx, string oldFilename, string newFileName)
        {
            // A library that is not in the database is skipped without error. Because of
            // FirstOrDefault, only the first of any rows sharing a filename gets updated.
            var oldFile = ctx.AssetLibraries.FirstOrDefault(x => x.Filename == oldFilename);
            if (oldFile != null)
            {
                oldFile.Data = BiPortal.Classes.Utils.FileTools.ReadBytesForFile($"~/libraries/embedding/asset-type-libraries/{newFileName}");
                oldFile.Filename = newFileName;
                oldFile.Version = "2.0.0";
                ctx.SaveChanges();
            }
        }

    }
}
