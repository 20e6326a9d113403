/*
 * Swaps the stored powerbi.min.js resource row for a new row holding powerbi.2.7.1.min.js, read
 * from the resource-libraries folder. Run delegates to UpdatePowerBiLibrary. If no row named
 * powerbi.min.js exists, that method changes nothing. This means a repeat run after success is a
 * no-op.
 */
using System.Linq;
using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.Entities;

namespace BiPortal.Classes.SeedUpdates
{
    class PIEPB335 : ISeedUpdate
    {                
        public string StoryId
        {
            get { return "PIEPB335"; }
        }

        public PIEPB335()
        {
            
        }

        public void Run(BiPortalDbContext ctx)
        {
            UpdatePowerBiLibrary(ctx);
        }

        public void UpdatePowerBiLibrary(BiPortalDbContext ctx)
        {
            var library = ctx.ResourceFiles.FirstOrDefault(x => x.Filename == "powerbi.min.js");
            if (library != null)
            {
                // The load order is captured before the row is deleted, so the new script keeps
                // the same position.
                int loadOrder = library.LoadOrder;
                ctx.ResourceFiles.Remove(library);
                // The delete is saved before the file is read and the insert is saved. If either
                // of those fails, the old row is already gone.
                ctx.SaveChanges();

                var newLib = new ResourceFile()
                {
                    Data = FileTools.ReadBytesForFile("~/libraries/embedding/resource-libraries/powerbi.2.7.1.min.js"),
                    MimeType = "text/javascript",
                    Filename = "powerbi.2.7.1.min.js",
                    LoadGlobal = true,
                    LoadOrder = loadOrder,
                    SourceSystemId = 1
                };

                ctx.ResourceFiles.Add(newLib);
                ctx.SaveChanges();
            }
        }
    }
}
