/*
 * Applies the default card layout to every BI asset type through
 * AssetCardLayouts.ApplyDefaultLayout, then saves once.
 */
using System.Linq;
using BiPortal.Classes.Utils;
using BiPortal.Models;

namespace BiPortal.Classes.SeedUpdates
{
    public class LP863: ISeedUpdate
    {
        public string StoryId
        {
            get { return "LP-863"; }
        }

        public void Run(BiPortalDbContext dbContext)
        {
            // All types are loaded and tracked first, so any change made to these entities is
            // persisted by the single save.
            var biAssetTypes = dbContext.BIAssetTypes.ToList();

            foreach (var assetType in biAssetTypes)
            {
                AssetCardLayouts.ApplyDefaultLayout(assetType);
            }

            dbContext.SaveChanges();
        }
    }
}
