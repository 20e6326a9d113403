/*
 * Passes each unpublished asset to AssetSearchResult.CreateUpdateResult, one at a time, from
 * inside a DatabaseTask that is then started.
 */
using System.Linq;
using BiPortal.Classes.Search;
using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.Entities;

namespace BiPortal.Classes.SeedUpdates
{
    public class PIEBP410 : ISeedUpdate
    {
        public string StoryId => "PIEPB410";
        public void Run(BiPortalDbContext ctx)
        {
            UpdateSearchTable(ctx);
        }


        private void UpdateSearchTable(BiPortalDbContext ctx)
        {
            // The lambda queries through the db supplied by DatabaseTask, and each call is awaited
            // before the next asset is processed.
            var task = new DatabaseTask(async db =>
            {
                var assets = db.BIAssets.Where(a => !a.IsPublished);

                foreach (var asset in assets)
                {
                    await AssetSearchResult.CreateUpdateResult(asset, db);
                }

            });
            task.RunAsync();
        }

    }
}
