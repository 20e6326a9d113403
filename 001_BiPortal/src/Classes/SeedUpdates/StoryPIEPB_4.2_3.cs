/*
 * Sets the action of the SQL Server Analysis Services Cube and SQL Server Database asset types
 * back to the value in the built-in asset type defaults, for each of the two types found in the
 * database.
 */
using BiPortal.Classes.SeedData;
using BiPortal.Models;
using BiPortal.Models.Entities;
using System.Linq;

namespace BiPortal.Classes.SeedUpdates
{
    class PIEPB423 : ISeedUpdate
    {
        public string StoryId => "PIEPB423";


        public PIEPB423()
        {

        }

        public void Run(BiPortalDbContext ctx)
        {
            UpdateAssetAction(ctx, "SQL Server Analysis Services", "Cube");
            UpdateAssetAction(ctx, "SQL Server", "Database");
        }


        private void UpdateAssetAction(BiPortalDbContext ctx, string type, string subType)
        {
            BIAssetType assetType = ctx.BIAssetTypes.FirstOrDefault(x => x.Type == type && x.SubType == subType);
            if (assetType == null) return;

            // First throws if the defaults have no matching type and subtype, so both pairs must
            // be listed there for the update to finish.
            BIAssetType assetTypeDefault = BiAssetTypeDefaults.Get().First(x => x.Type == type && x.SubType == subType);
            assetType.Action = assetTypeDefault.Action;

            ctx.SaveChanges();
        }
    }
}
