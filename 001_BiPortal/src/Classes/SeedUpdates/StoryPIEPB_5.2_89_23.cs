/*
 * Gives each BI asset that has no usage records one zeroed usage entry for the current month, with
 * recency set to now.
 */
using BiPortal.Models;
using BiPortal.Models.Entities;
using System;
using System.Data.Entity;

namespace BiPortal.Classes.SeedUpdates
{
    class PIEPB289 : ISeedUpdate
    {
        public string StoryId => "PIEBB289";


        public PIEPB289()
        {

        }

        public void Run(BiPortalDbContext ctx)
        {
            SetDefaultUsageForAsset(ctx);
        }

        public void SetDefaultUsageForAsset(BiPortalDbContext ctx)
        {
            // The month key is the year followed by the two-digit month, parsed as an integer in
            // yyyyMM form.
            int yearMonth = int.Parse(DateTime.Now.ToString("yyyyMM"));
            foreach (BIAsset bIAsset in ctx.BIAssets.Include(x=>x.AssetUsage))
            {
                // Assets that already have any usage entries are skipped, so their existing counts
                // are kept.
                if (bIAsset.AssetUsage.Count == 0)
                {
                    bIAsset.AssetUsage.Add(new AssetUsage
                    {
                        Interactions = 0,
                        UniqueInteractions = 0,
                        Recency = DateTime.Now,
                        YearMonthId = yearMonth
                    });
                }
            }

            ctx.SaveChanges();
        }
    }
}
