/*
 * On Identity Server deployments, deletes every row of the user claim cache, and other deployment
 * types leave it untouched.
 */
using BiPortal.Models;
using System.Linq;

namespace BiPortal.Classes.SeedUpdates
{
    class PIEPB200 : ISeedUpdate
    {
        public string StoryId => "PIEPB200";

        public PIEPB200()
        {

        }

        public void Run(BiPortalDbContext ctx)
        {
            ClearClaimsForIdServer(ctx);
        }

        public void ClearClaimsForIdServer(BiPortalDbContext ctx)
        {
            if (DirectoryServices.DirectoryServicesFactory.DeploymentType != DirectoryServices.DeploymentTypes.IdentServer)
                return;

            // RemoveRange over the DbSet marks every cached row for deletion, and the single save
            // removes them.
            var records = ctx.UserClaimCache;
            ctx.UserClaimCache.RemoveRange(records);
            ctx.SaveChanges();
        }
    }
}
