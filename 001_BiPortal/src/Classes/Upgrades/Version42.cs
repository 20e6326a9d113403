/*
 * Resets four tables, saving after each pass. Tiles without a type become custom tiles with
 * associated id 0. Every BI asset is marked as embeddable. Every asset type loses embedding and
 * its embed code but keeps its link shown. Every stored file's associated id is set to 0.
 */
using BiPortal.Models;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BiPortal.Classes.Upgrades
{
    public class Version42 : IVersionUpgrade
    {
        public Version Version
        {
            get { return new Version("4.2"); }
        }

        public bool AlreadyApplied(Version seedVersion)
        {
            return seedVersion >= Version;
        }
        public void Migrate(BiPortalDbContext dbContext)
        {
            // Only a null type value is matched; a tile whose type value is an empty string is
            // left unchanged.
            List<Tile> tilesWithNoTileType = dbContext.Tiles.Where(x => x.TileTypeVal == null).ToList();
            tilesWithNoTileType.ForEach(x =>
            {
                x.TileType = TileTypes.Custom;
                x.AssociatedId = 0;
            });
            dbContext.SaveChanges();

            List<BIAsset> biAssets = dbContext.BIAssets.ToList();
            biAssets.ForEach(x => x.DoNotEmbed = false);
            dbContext.SaveChanges();

            List<BIAssetType> biAssetTypes = dbContext.BIAssetTypes.ToList();
            biAssetTypes.ForEach(x =>
            {
                x.EmbedAssets = false;
                x.AssetEmbedCode = String.Empty;
                x.ShowLink = true;
            });
            dbContext.SaveChanges();

            List<StoredFile> storedFiles = dbContext.Files.ToList();
            storedFiles.ForEach(x => x.AssociatedId = 0);
            dbContext.SaveChanges();
        }
    }
}
