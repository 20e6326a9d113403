/*
 * Fills in every tile layout that has an empty layout type or an empty data field, and saves once.
 * The type is set to the name of the Tiles enum value and the data to an empty JSON object.
 */
using BiPortal.Models;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;

namespace BiPortal.Classes.SeedUpdates
{
    public class PIEBP660 : ISeedUpdate
    {
        public string StoryId => "PIEBP660";

        public void Run(BiPortalDbContext ctx)
        {
            SetTileLayouts(ctx);
        }

        private void SetTileLayouts(BiPortalDbContext ctx)
        {
            var tileLayouts = ctx.TileLayouts;

            foreach(TileLayout tl in tileLayouts)
            {
                // Values that are already set are left alone, so a second run changes nothing.
                if (string.IsNullOrEmpty(tl.TileLayoutTypeVal))
                {
                    tl.TileLayoutTypeVal = TileLayoutTypes.Tiles.ToString();
                }

                if (string.IsNullOrEmpty(tl.Data))
                {
                    tl.Data = "{}";
                }
            }

            ctx.SaveChanges();
        }
    }
}
