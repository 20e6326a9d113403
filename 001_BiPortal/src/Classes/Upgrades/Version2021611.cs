/*
 * Upgrade step for version 2021.6.1.1, built from four numeric parts, that changes no data and
 * counts as applied from that seed version onward.
 */
using BiPortal.Models;
using System;

namespace BiPortal.Classes.Upgrades
{
    class Version2021611 : IVersionUpgrade
    {
        public Version Version => new Version(2021,6,1,1);
        public bool AlreadyApplied(Version seedVersion)
        {
            return seedVersion >= Version;
        }

        public void Migrate(BiPortalDbContext dbContext)
        {
        }
    }
}
