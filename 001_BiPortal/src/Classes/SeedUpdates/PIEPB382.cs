/*
 * Reloads the pbi-uod-qna.es5.min.js asset library from the pbi-uod embedding folder and sets its
 * version to 1.0.1. Run only delegates to UpdateAssetLibrary.
 */
using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.Entities;
using System.Linq;

namespace BiPortal.Classes.SeedUpdates
{
    class PIEPB382 : ISeedUpdate
    {                
        public string StoryId
        {
            get { return "PIEPB382"; }
        }

        public PIEPB382()
        {
            
        }

        public void Run(BiPortalDbContext ctx)
        {
            UpdateAssetLibrary(ctx);
        }

        /// <summary>
        /// Only the first row with that Filename changes. When none exists, nothing is read or
        /// saved.
        /// </summary>
        public void UpdateAssetLibrary(BiPortalDbContext ctx)
        {
            var library = ctx.AssetLibraries.FirstOrDefault(x => x.Filename == "pbi-uod-qna.es5.min.js");
            if (library != null)
            {
                library.Data = FileTools.ReadBytesForFile("~/libraries/embedding/pbi-uod/pbi-uod-qna.es5.min.js");
                library.Version = "1.0.1";
                ctx.SaveChanges();
            }
        }
    }
}
