/*
 * Re-registers embedding for the report server and reporting services asset types that still
 * embed. Each group present among the embedding asset types is disabled and then enabled through
 * Embedding. Excel support for the report server group is decided by the subtypes of its asset
 * types.
 */
using BiPortal.Classes.BuiltInTypes.Pbis;
using BiPortal.Classes.BuiltInTypes.Ssrs;
using BiPortal.Classes.Content;
using BiPortal.Models;
using BiPortal.Models.Entities;
using System.Collections.Generic;
using System.Linq;

namespace BiPortal.Classes.Upgrades
{
    internal class Version444 : IVersionUpgrade
    {
        public System.Version Version => new System.Version("4.4.4");

        private List<string> Types => new List<string>
        {
            "SQL Server Reporting Services",
            "Power BI Report Server"
        };

        public bool AlreadyApplied(System.Version seedVersion)
        {
            return seedVersion >= Version;
        }

        public void Migrate(BiPortalDbContext ctx)
        {
            // Only asset types with EmbedAssets set are considered; if none carry either type
            // name, no group is touched.
            var assetTypesEmbed = ctx.BIAssetTypes.Where(x => x.EmbedAssets).ToList();
            var pbisAssetTypes = assetTypesEmbed.Where(x => x.Type == "Power BI Report Server");
            var ssrsAssetTypes = assetTypesEmbed.Where(x => x.Type == "SQL Server Reporting Services");

            // The reporting services group needs no settings; one embedding type of that name is
            // enough to re-register it.
            if (ssrsAssetTypes.Count() > 0)
            {
                SsrsGroup ssrs = new SsrsGroup();
                Embedding.DisableType(ssrs);
                Embedding.EnableType(ssrs);
            }

            if (pbisAssetTypes.Count() > 0)
            {
                // Excel is enabled when at least one embedding report server type has subtype
                // Excel; for example, subtypes Report and Excel give true.
                PbisSettings pbisSettings = new PbisSettings
                {
                    EnableExcel = pbisAssetTypes.Count(x => x.SubType == "Excel") > 0
                };
                PbisGroup pbis = new PbisGroup(pbisSettings);
                Embedding.DisableType(pbis);
                Embedding.EnableType(pbis);
            }

            ctx.SaveChanges();
        }
    }
}
