/*
 * Empties the user claim cache: the whole set is passed to RemoveRange, which marks each loaded
 * row as deleted, and the save then removes them.
 */
using BiPortal.Models;
using System;
using System.Linq;

namespace BiPortal.Classes.Upgrades
{
    class Version4414 : IVersionUpgrade
    {
        public Version Version => new Version("4.4.14");
        public Version4414() { }
        public bool AlreadyApplied(Version seedVersion)
        {
            return seedVersion >= Version;
        }

        public void Migrate(BiPortalDbContext ctx)
        {
            var records = ctx.UserClaimCache;
            ctx.UserClaimCache.RemoveRange(records);
            ctx.SaveChanges();
        }
    }
}
