/*
 * Removes duplicate app role cache rows so that each user id keeps only its row with the lowest
 * Id.
 */
using BiPortal.Models;
using System;
using System.Linq;

namespace BiPortal.Classes.SeedUpdates
{
    public class LP1077A : ISeedUpdate
    {
        public string StoryId => "LP1077A";

        public void Run(BiPortalDbContext ctx)
        {
            FixDuplicateRecords(ctx);
        }

        private void FixDuplicateRecords(BiPortalDbContext ctx)
        {
            var userIds = ctx.AppRolesCache.GroupBy(x => x.UserId).Where(x => x.Count() > 1).Select(x => x.Key).ToList();

            foreach (var userId in userIds)
            {
                // For example, user 7 with Ids 4, 9 and 12 keeps 4 and loses 9 and 12, with the
                // changes saved once per user.
                var duplicates = ctx.AppRolesCache.Where(x => x.UserId == userId).OrderBy(x => x.Id).Skip(1);
                ctx.AppRolesCache.RemoveRange(duplicates);
                ctx.SaveChanges();
            }
        }
    }
}
