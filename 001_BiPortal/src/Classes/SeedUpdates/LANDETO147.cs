/*
 * Marks every term set flagged as a BI asset so it also shows as a navigation menu, saving once
 * after all are changed.
 */
using BiPortal.Models;
using BiPortal.Models.Entities;
using System.Linq;

namespace BiPortal.Classes.SeedUpdates
{
    public class LANDETO147 : ISeedUpdate
    {
        public string StoryId => "LANDETO147";

        public void Run(BiPortalDbContext ctx)
        {
            var assetTermSets = ctx.TermSets.Where(x => x.IsBiAsset == true);
            foreach(var termSet in assetTermSets)
            {
                termSet.IsNavMenu = true;
            }
            ctx.SaveChanges();
        }
    }
}
