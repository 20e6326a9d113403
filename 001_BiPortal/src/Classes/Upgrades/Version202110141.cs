/*
 * Upgrade step for version 2021.10.14.1 that changes no data; it counts as applied once the seed
 * version is at least that.
 */
using BiPortal.Models;
using System;

namespace BiPortal.Classes.Upgrades
{
    class Version202110141 : IVersionUpgrade
    {
        public Version Version => new Version("2021.10.14.1");
        public bool AlreadyApplied(Version seedVersion)
        {
            return seedVersion >= Version;
        }

        public void Migrate(BiPortalDbContext dbContext)
        {
        }
    }
}
