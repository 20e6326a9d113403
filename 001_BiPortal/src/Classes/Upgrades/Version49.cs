/*
 * Upgrade step for version 4.9 that changes no data and is applied for seed versions 4.9 or later.
 */
using BiPortal.Models;
using System;

namespace BiPortal.Classes.Upgrades
{
    class Version49 : IVersionUpgrade
    {
        public Version Version => new Version("4.9");
        public bool AlreadyApplied(Version seedVersion)
        {
            return seedVersion >= Version;
        }

        public void Migrate(BiPortalDbContext dbContext)
        {
        }
    }
}
