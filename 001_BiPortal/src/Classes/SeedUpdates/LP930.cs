/*
 * Overwrites the card layout of every BI asset type with a fixed JSON array holding a Header card
 * and a Usage card, each with empty props. Any earlier layout is discarded, and one save persists
 * all types.
 */
using System.Linq;
using BiPortal.Models;
using BiPortal.Models.Entities;

namespace BiPortal.Classes.SeedUpdates
{
    public class LP930: ISeedUpdate
    {
        public string StoryId
        {
            get { return "LP-930"; }
        }

        public void Run(BiPortalDbContext dbContext)
        {
            var biAssetTypes = dbContext.BIAssetTypes.ToList();

            foreach (var assetType in biAssetTypes)
            {
                assetType.CardLayout = "[\r\n    {\r\n        \"type\": \"Header\",\r\n        \"props\": {}\r\n    },\r\n    {\r\n        \"type\": \"Usage\",\r\n        \"props\": {}\r\n    }\r\n]";
            }

            dbContext.SaveChanges();
        }
    }
}
