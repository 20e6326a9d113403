/*
 * Refreshes the stored script bytes for eight embedding asset libraries from files under the
 * asset-type-libraries folder and sets each row's version to 2.1.2. For each name it updates the
 * first AssetLibraries row whose Filename matches. Names with no row are skipped rather than
 * inserted. Every change is committed by one save at the end.
 */
using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.Entities;
using System.Linq;

namespace BiPortal.Classes.SeedUpdates
{
    public class LANDETO2887 : ISeedUpdate
    {
        public string StoryId
        {
            get { return "LANDETO2887"; }
        }

        public void Run(BiPortalDbContext ctx)
        {
            // Each name is both the database lookup key and the file name on disk, so it must
            // match both exactly.
            var libraryFiles = new string[] {
                "pbi-aod-report.es5.min.js",
                "pbi-aod-dashboard.es5.min.js",
                "pbi-aod-qna.es5.min.js",
                "pbi-aod-tile.es5.min.js",
                "pbi-uod-report.es5.min.js",
                "pbi-uod-dashboard.es5.min.js",
                "pbi-uod-qna.es5.min.js",
                "pbi-uod-tile.es5.min.js"
            };
            foreach (var fileName in libraryFiles)
            {
                var library = ctx.AssetLibraries.FirstOrDefault(x => x.Filename == fileName);
                if (library != null)
                {
                    library.Data = FileTools.ReadBytesForFile("~/libraries/embedding/asset-type-libraries/" + fileName);
                    // This assigns the value the row was found by, so the filename stays the same.
                    library.Filename = fileName;
                    library.Version = "2.1.2";
                }
            }         
            // A single save commits all matched rows together, after every file has been read.
            ctx.SaveChanges();
        }
    }
}
