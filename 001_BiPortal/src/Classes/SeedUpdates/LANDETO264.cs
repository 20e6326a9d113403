/*
 * Corrects stored MIME types: every asset library marked text/plain and every resource file whose
 * name contains powerbi become text/javascript, saved in one call.
 */
using BiPortal.Models;
using System.Linq;

namespace BiPortal.Classes.SeedUpdates
{
    public class LANDETO264 : ISeedUpdate
    {
        public string StoryId => "LANDETO264";

        public void Run(BiPortalDbContext ctx)
        {
            var plainTextAssetLibraries = ctx.AssetLibraries.Where(x => x.MimeType == "text/plain");
            foreach (var library in plainTextAssetLibraries)
            {
                library.MimeType = "text/javascript";
            }

            // Matches the substring anywhere in the filename, so powerbi-client.js and
            // powerbi-models.js both qualify whatever type they had.
            var powerbiResourceFiles = ctx.ResourceFiles.Where(x => x.Filename.Contains("powerbi"));
            foreach (var resourceFile in powerbiResourceFiles)
            {
                resourceFile.MimeType = "text/javascript";
            }

            ctx.SaveChanges();
        }
    }
}
