/*
 * Turns on Power BI embedding, using settings taken from an existing Power BI asset type that has
 * embedding enabled. The OAuth proxy ids stored on that type decide whether the embedding is set
 * up for pro users.
 */
using BiPortal.Classes.BuiltInTypes.Pbi;
using BiPortal.Classes.Content;
using BiPortal.Models;
using BiPortal.Models.Entities;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace BiPortal.Classes.SeedUpdates
{
    class PIEBP8 : ISeedUpdate
    {
        public string StoryId => "PIEBP8";


        public PIEBP8()
        {

        }

        public void Run(BiPortalDbContext ctx)
        {
            UpgradePbiEmbedding(ctx);
        }



        public void UpgradePbiEmbedding(BiPortalDbContext ctx)
        {
            // When several rows match, only the first is used, and when none match, nothing is
            // enabled.
            List<BIAssetType> types = ctx.BIAssetTypes.Where(x => x.EmbedAssets == true && x.Type == "Power BI").ToList();
            if (types.Count() > 0)
            {
                BIAssetType bIAssetType = types.FirstOrDefault();

                // OAuthProxyIds holds a JSON array of ints, so "[3,7]" gives two ids, while a null
                // or empty value gives an empty list.
                List<int> oAuthIds = (!string.IsNullOrEmpty(bIAssetType.OAuthProxyIds)) ?
                    JsonConvert.DeserializeObject<List<int>>(bIAssetType.OAuthProxyIds) : new List<int>();

                // Pro users is the default and is switched off as soon as one proxy id is present,
                // so "[3,7]" gives IsProUsers false and "[]" gives true.
                bool isProUsers = true;
                if (oAuthIds.Count > 0)
                {
                    isProUsers = false;
                }

                var settings = new PbiSettings
                {
                    IsProUsers = isProUsers,
                    OAuthProxyIds = oAuthIds
                };

                PbiGroup pbiGroup = new PbiGroup(settings);
                Embedding.EnableType(pbiGroup);
            }

            ctx.SaveChanges();
        }
    }
}
