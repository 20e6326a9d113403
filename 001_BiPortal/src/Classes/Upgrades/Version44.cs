/*
 * Migrates embedding setup in four ordered steps. First, the system flag is removed from the first
 * non-navigation BI-asset term set. Second, every BI asset's embed parameters are set to an empty
 * JSON array. Third, embedding is rebuilt for asset types that embed: types outside the three
 * names in Types stop embedding, and each remaining group is re-registered through Embedding.
 * Power BI settings for that group depend on an OAuth proxy id found in the embed code, and three
 * embedding script files are then deleted from the resource files. Fourth, each asset tile's
 * face-0 HTML is rewritten as a JSON object.
 */
using BiPortal.Classes.BuiltInTypes.Pbi;
using BiPortal.Classes.BuiltInTypes.Pbis;
using BiPortal.Classes.BuiltInTypes.Ssrs;
using BiPortal.Classes.Content;
using BiPortal.Models;
using BiPortal.Models.Entities;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Text.RegularExpressions;

namespace BiPortal.Classes.Upgrades
{
    internal class Version44 : IVersionUpgrade
    {
        public System.Version Version => new System.Version("4.4");

        /// <summary>
        /// A new list is built on each access; these names are the only asset types allowed to keep
        /// embedding.
        /// </summary>
        private List<string> Types => new List<string>
        {
            "Power BI",
            "SQL Server Reporting Services",
            "Power BI Report Server"
        };

        private List<string> SubTypes => new List<string>
        {
            "Dashboard",
            "Excel",
            "Mobile Report",
            "Paginated Report",
            "Power BI Report",
            "Report",
            "Tile"
        };

        /// <summary>
        /// Resource filenames deleted at the end of UpdateAssetTypeEmbedding; a name with no
        /// matching row is skipped.
        /// </summary>
        private List<string> Files => new List<string>
        {
            "pbi-embedding.es5.min.js",
            "pbis-embedding.es5.min.js",
            "ssrs-embedding.es5.min.js"
        };

        public bool AlreadyApplied(System.Version seedVersion)
        {
            return seedVersion >= Version;
        }

        public void Migrate(BiPortalDbContext ctx)
        {
            SubjectAreaNotRequired(ctx);
            SeedDefaultValueBIAssets(ctx);
            UpdateAssetTypeEmbedding(ctx);
            UpdateAssetTilesEmbedding(ctx);
        }

        private void SubjectAreaNotRequired(BiPortalDbContext ctx)
        {
            // Only the first match is changed; if none match, nothing changes and the save writes
            // nothing.
            var oldSubjectArea = ctx.TermSets.FirstOrDefault(x => x.IsSystem && x.IsNavigation == false && x.IsBiAsset == true);

            if (oldSubjectArea != null)
                oldSubjectArea.IsSystem = false;

            ctx.SaveChanges();
        }

        private void SeedDefaultValueBIAssets(BiPortalDbContext ctx)
        {
            ctx.BIAssets.ToList().ForEach(x => x.EmbedParameters = "[]");
            ctx.SaveChanges();
        }

        private void UpdateAssetTypeEmbedding(BiPortalDbContext ctx)
        {
            var assetTypesEmbed = ctx.BIAssetTypes.Where(x => x.EmbedAssets).ToList();

            // The filter runs in memory over the loaded list, so the changed types stay in
            // assetTypesEmbed. Their type names match none of the three groups below, so they are
            // not regrouped.
            assetTypesEmbed.Where(x => !Types.Contains(x.Type)).ToList().ForEach(x => x.EmbedAssets = false);
            ctx.SaveChanges();

            var pbiAssetTypes = assetTypesEmbed.Where(x => x.Type == "Power BI");
            var pbisAssetTypes = assetTypesEmbed.Where(x => x.Type == "Power BI Report Server");
            var ssrsAssetTypes = assetTypesEmbed.Where(x => x.Type == "SQL Server Reporting Services");

            // For each group present, a group object is built from current settings and passed to
            // DisableType and then EnableType, in that order.
            if (ssrsAssetTypes.Count() > 0)
            {
                SsrsGroup ssrs = new SsrsGroup();
                Embedding.DisableType(ssrs);
                Embedding.EnableType(ssrs);
            }

            if (pbisAssetTypes.Count() > 0)
            {
                // Excel is enabled when any embedding report server type has subtype Excel.
                PbisSettings pbisSettings = new PbisSettings
                {
                    EnableExcel = pbisAssetTypes.Count(x => x.SubType == "Excel") > 0
                };
                PbisGroup pbis = new PbisGroup(pbisSettings);
                Embedding.DisableType(pbis);
                Embedding.EnableType(pbis);
            }

            if (pbiAssetTypes.Count() > 0)
            {
                // Only the first Power BI asset type's embed code is inspected for a proxy id.
                string embedCode = pbiAssetTypes.FirstOrDefault().AssetEmbedCode;
                int oAuthProxyId;
                // If a proxy id is found, the group uses that single proxy and IsProUsers is
                // false. Otherwise the group is set for Pro users with an empty proxy list.
                if (CheckForOAuthProxyId(embedCode, out oAuthProxyId))
                {
                    PbiSettings pbiSettings = new PbiSettings
                    {
                        IsProUsers = false,
                        OAuthProxyIds = new List<int> { oAuthProxyId }
                    };

                    PbiGroup pbi = new PbiGroup(pbiSettings);
                    Embedding.DisableType(pbi);
                    Embedding.EnableType(pbi);
                }
                else
                {
                    PbiSettings pbiSettings = new PbiSettings
                    {
                        IsProUsers = true,
                        OAuthProxyIds = new List<int>()
                    };

                    PbiGroup pbi = new PbiGroup(pbiSettings);
                    Embedding.DisableType(pbi);
                    Embedding.EnableType(pbi);
                }
            }

            Files.ForEach(f =>
            {
                ResourceFile file = ctx.ResourceFiles.FirstOrDefault(x =>  x.Filename == f);
                if (file != null)
                {
                    ctx.ResourceFiles.Remove(file);
                }
            });
            ctx.SaveChanges();
        }

        /// <summary>
        /// Spaces are removed first, so 'window.pbiEmbed.appOwnsData.embed(a, b, 7)' becomes
        /// '...embed(a,b,7)'. The pattern then skips two comma-ended arguments and captures the
        /// digits of the third, returning true with id 7.
        /// </summary>
        private bool CheckForOAuthProxyId(string embedCode, out int oAuthProxyId)
        {
            bool oAuth = false;
            oAuthProxyId = 0;
            string removedSpaces = embedCode.Replace(" ", string.Empty);
            var pattern = @"window\.pbiEmbed\.appOwnsData\.\w+\((?:[^,]+,\s?){2}(\d+)\)";
            var match = Regex.Match(removedSpaces, pattern, RegexOptions.IgnoreCase);

            // With no match, or digits too large for an int, TryParse does not succeed and the
            // method returns false with id 0.
            if (match.Groups.Count > 1)
            {
                oAuth = int.TryParse(match.Groups[1].Value, out oAuthProxyId);
            }

            return oAuth;
        }

        private void UpdateAssetTilesEmbedding(BiPortalDbContext ctx)
        {
            // The tile's FaceId 0 HTML becomes the url value. For example, 'reports/r1' on a tile
            // with AssociatedId 5 becomes {"url":"reports/r1","embedParams":[],"assetTypeId":5}.
            var assetTiles = ctx.Tiles.Include(x => x.TileFaces).Where(x => x.TileTypeVal == Models.Enums.TileTypes.Asset.ToString()).ToList();
            assetTiles.ForEach(x =>
            {
                var tileFace = x.TileFaces.FirstOrDefault(tf => tf.FaceId == 0);
                JObject content = new JObject();
                content["url"] = tileFace.Html;
                content["embedParams"] = new JArray();
                content["assetTypeId"] = x.AssociatedId;
                // Formatting.None writes the JSON compactly on one line.
                tileFace.Html = content.ToString(Newtonsoft.Json.Formatting.None);
            });
            ctx.SaveChanges();
        }
    }
}
