/*
 * Upgrade step for version 4.8 that changes no data and is applied for seed versions 4.8 or later.
 */
using BiPortal.Models;
using System;
namespace BiPortal.Classes.Upgrades
{
    class Version48 : IVersionUpgrade
    {
        public Version Version => new Version("4.8");
        public bool AlreadyApplied(Version seedVersion)
        {
            return seedVersion >= Version;
        }

        public void Migrate(BiPortalDbContext dbContext)
        {
        }
    }
}
