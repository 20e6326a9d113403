/*
 * Removes the SAP Business Objects and SAP Lumira report asset types from the database, but only
 * when no asset still refers to them, and saves each removal on its own.
 */
using BiPortal.Models;
using BiPortal.Models.Entities;
using System.Data.Entity;
using System.Linq;

namespace BiPortal.Classes.SeedUpdates
{
    public class PIEBP490 : ISeedUpdate
    {
        public string StoryId => "PIEPB490";

        public void Run(BiPortalDbContext ctx)
        {
            RemoveAssetTypeIfNoAssets(ctx, "SAP Business Objects", "Report");
            RemoveAssetTypeIfNoAssets(ctx, "SAP Lumira", "Report");
        }

        private void RemoveAssetTypeIfNoAssets(BiPortalDbContext ctx, string type, string subType)
        {
            // The lookup matches both Type and SubType, and a missing row means there is nothing
            // to do.
            BIAssetType assetType = ctx.BIAssetTypes.FirstOrDefault(x => x.Type == type && x.SubType == subType);
            if (assetType == null) return;

            // A type that is still in use is kept, so no existing asset is left without its type.
            bool assetsExist = ctx.BIAssets.Any(x => x.BIAssetTypeId == assetType.Id);
            if (assetsExist) return;

            ctx.BIAssetTypes.Remove(assetType);
            ctx.SaveChanges();
        }
    }
}
