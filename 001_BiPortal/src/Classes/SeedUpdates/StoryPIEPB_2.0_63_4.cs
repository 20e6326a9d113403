/*
 * Deletes the Tableau Packaged Workbook and Workbook asset types, each only if it exists and no
 * asset refers to it, so a type still in use is kept.
 */
using BiPortal.Classes.Content;
using BiPortal.Models;
using BiPortal.Models.Entities;
using System.Linq;

namespace BiPortal.Classes.SeedUpdates
{
    public class PIEPB630 : ISeedUpdate
    {
        public string StoryId => "PIEPB630";

        public void Run(BiPortalDbContext ctx)
        {
            RemoveAssetType(ctx, "Tableau", "Packaged Workbook");
            RemoveAssetType(ctx, "Tableau", "Workbook");
        }

        private void RemoveAssetType(BiPortalDbContext ctx, string type, string subType)
        {
            BIAssetType assetType = ctx.BIAssetTypes.FirstOrDefault(x => x.Type == type && x.SubType == subType);
            if (assetType != null)
            {
                // The check looks up assets by type id, and each deletion is saved straight away,
                // apart from the other type.
                bool assetsExist = ctx.BIAssets.Any(x => x.BIAssetTypeId == assetType.Id);

                if (!assetsExist)
                {
                    ctx.BIAssetTypes.Remove(assetType);
                    ctx.SaveChanges();
                }
            }
        }
    }
}
