/*
 * Re-applies embedding for one asset-type group. It finds the stored HTTP call named "Get
 * ThoughtSpot User Token", builds TsSettings pointing at that call, and then disables and
 * re-enables embedding for the TsGroup. If no such call exists, nothing changes.
 */
using System.Linq;
using BiPortal.Models;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using System.Net.Http;
using BiPortal.Classes.Utils;
using System.DirectoryServices;
using Newtonsoft.Json;
using BiPortal.Classes.BuiltInTypes.ThoughtSpot;
using BiPortal.Classes.Content;

namespace BiPortal.Classes.SeedUpdates
{
    public class LP893 : ISeedUpdate
    {
        public string StoryId
        {
            get { return "LP893"; }
        }

        public void Run(BiPortalDbContext ctx)
        {
            var tsAssetTypes = ctx.BIAssetTypes.Where(x => x.EmbedAssets == true && x.Type == "ThoughtSpot" && x.SubType == "Pinboard").ToList();
            if (tsAssetTypes is null) return;

            var httpCalls = ctx.HttpCalls.Where(x => x.Name == "Get ThoughtSpot User Token").ToList();
            if (httpCalls.Count == 0) return;

            var tsSettings = new TsSettings()
            {
                HttpCallId = httpCalls.LastOrDefault().Id
            };

            var tsGroup = new TsGroup(tsSettings);

            // Disable and Re-enable all thoughtspot asset types
            Embedding.DisableType(tsGroup);
            Embedding.EnableType(tsGroup);
        }
    }
}
