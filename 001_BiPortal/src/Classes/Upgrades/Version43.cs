/*
 * Upgrade step for version 4.3 with an empty migration; it reports applied when the seed version
 * is 4.3 or later.
 */
using BiPortal.Models;
using System;

namespace BiPortal.Classes.Upgrades
{
    public class Version43 : IVersionUpgrade
    {
        public Version Version
        {
            get { return new Version("4.3"); }
        }

        public bool AlreadyApplied(Version seedVersion)
        {
            return seedVersion >= Version;
        }

        public void Migrate(BiPortalDbContext dbContext)
        {
        }
    }
}
