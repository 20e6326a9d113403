/*
 * Seed update that recomputes which OAuth proxies the client side may use, then refreshes four
 * Power BI embedding scripts stored in the database. Proxies referenced by any Power BI asset type
 * are hidden, and every other proxy is made accessible. Each script row found by filename gets its
 * bytes reloaded from disk and its version set to 2.1.1; rows that are absent are skipped.
 */
using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.Entities;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace BiPortal.Classes.SeedUpdates
{
    public class LANDETO1268 : ISeedUpdate
    {
        public string StoryId => "LANDETO1268";

        public void Run(BiPortalDbContext ctx)
        {
            UpdateOAuthProxies(ctx);
            UpdatePbiAodFiles(ctx);
        }

        private void UpdateOAuthProxies(BiPortalDbContext ctx)
        {
            var allProxies = ctx.OAuthProxies.ToList();
            var proxiesToHide = new List<int>();

            var powerBiAssets = ctx.BIAssetTypes.Where(x => x.Type == "Power BI").ToList();
            foreach (var assetType in powerBiAssets)
            {
                if (!string.IsNullOrEmpty(assetType.OAuthProxyIds))
                {
                    // OAuthProxyIds holds a JSON array of ints, and the ids from all Power BI
                    // types are merged, so an id listed by two types simply appears twice.
                    var proxies = JsonConvert.DeserializeObject<IEnumerable<int>>(assetType.OAuthProxyIds);
                    proxiesToHide = proxiesToHide.Concat(proxies).ToList();
                }
            }

            foreach (var proxy in allProxies)
            {
                // Both branches assign a value, so a proxy that was hidden but is no longer listed
                // becomes accessible again; for example, lists [3] and [3,5] hide proxies 3 and 5
                // and set every other proxy to true.
                if (proxiesToHide.Contains(proxy.Id))
                {
                    proxy.ClientSideAccessible = false;
                }
                else
                {
                    proxy.ClientSideAccessible = true;
                }
            }

            ctx.SaveChanges();
        }

        private void UpdatePbiAodFiles(BiPortalDbContext ctx)
        {
            UpgradeLibraries(ctx, "pbi-aod-dashboard.es5.min.js");
            UpgradeLibraries(ctx, "pbi-aod-qna.es5.min.js");
            UpgradeLibraries(ctx, "pbi-aod-report.es5.min.js");
            UpgradeLibraries(ctx, "pbi-aod-tile.es5.min.js");
        }

        private void UpgradeLibraries(BiPortalDbContext ctx, string fileName)
        {
           var pbiLibrary = ctx.AssetLibraries.FirstOrDefault(x=>x.Filename == fileName);

            if (pbiLibrary != null)
            {
                pbiLibrary.Data = FileTools.ReadBytesForFile("~/libraries/embedding/asset-type-libraries/" + fileName);
                pbiLibrary.Filename = fileName;
                pbiLibrary.Version = "2.1.1";
                // Saves per file, so libraries updated earlier stay committed if a later file read
                // fails.
                ctx.SaveChanges();
            }
        }
    }
}
