/*
 * Sets Delegation to the empty JSON array text "[]" on every tile layout whose Delegation is null,
 * saving all changes in one call; layouts with any other value, including an empty string, are
 * left unchanged.
 */
using System.Linq;
using BiPortal.Models;

namespace BiPortal.Classes.SeedUpdates
{
    class PIEBP31 : ISeedUpdate
    {
        public string StoryId => "PIEBP31";

        public PIEBP31()
        {
        }


        public void Run(BiPortalDbContext ctx)
        {
            AddNullDelegation(ctx);
        }

        private void AddNullDelegation(BiPortalDbContext ctx)
        {
            var tilesLayouts = ctx.TileLayouts.Where(x => x.Delegation == null).ToList();
            tilesLayouts.ForEach(x => x.Delegation = "[]");
            ctx.SaveChanges();
        }
    }
}
