/*
 * Moves each BI asset type's single OAuth proxy id into a JSON array string and then sets the
 * single id to 0. It then adds oAuthProxyId, set to 0, to each asset tile's face-0 JSON wherever
 * that property is missing. The array is filled before the ids are cleared, so the two passes must
 * keep this order.
 */
using BiPortal.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Data.Entity;
using System.Linq;

namespace BiPortal.Classes.Upgrades
{
    class Version4417 : IVersionUpgrade
    {
        public Version Version => new Version("4.4.17");
        public Version4417() { }
        public bool AlreadyApplied(Version seedVersion)
        {
            return seedVersion >= Version;
        }

        public void Migrate(BiPortalDbContext ctx)
        {
            foreach (var biAssetType in ctx.BIAssetTypes)
            {
                // An id of 3 with no list, or with '[]', gives '[3]'. An existing non-empty list
                // is kept. A type with id 0 and no list gets '[]'.
                if (biAssetType.OAuthProxyId > 0 && (string.IsNullOrEmpty(biAssetType.OAuthProxyIds) || biAssetType.OAuthProxyIds == "[]"))
                    biAssetType.OAuthProxyIds = $"[{biAssetType.OAuthProxyId}]";

                if (string.IsNullOrEmpty(biAssetType.OAuthProxyIds))
                    biAssetType.OAuthProxyIds = "[]";
            }
            ctx.SaveChanges();

            foreach (var biAssetType in ctx.BIAssetTypes)
            {
                biAssetType.OAuthProxyId = 0;
            }
            ctx.SaveChanges();

            var assetTiles = ctx.Tiles.Where(x => x.TileTypeVal == "Asset").Include(x => x.TileFaces);

            foreach (var tile in assetTiles)
            {
                // First throws if an asset tile has no face with FaceId 0.
                var tileFace = tile.TileFaces.First(x => x.FaceId == 0);
                string tileJson = tileFace.Html;
                var tileDef = JObject.Parse(tileJson);

                if (tileDef["oAuthProxyId"] == null)
                {
                    // Requires the face JSON to contain assetTypeId, as written by the 4.4
                    // upgrade; the new property is inserted right after it.
                    tileDef.Property("assetTypeId").AddAfterSelf(new JProperty("oAuthProxyId", 0));
                    tileFace.Html = tileDef.ToString();
                }
            }
            ctx.SaveChanges();
        }
    }
}
