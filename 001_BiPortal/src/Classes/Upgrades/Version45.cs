/*
 * Upgrade step for version 4.5 with an empty migration, counted as applied once the seed version
 * reaches 4.5.
 */
using BiPortal.Models;
using System;

namespace BiPortal.Classes.Upgrades
{
    class Version45 : IVersionUpgrade
    {
        public Version Version => new Version("4.5");

        public Version45() { }
        public bool AlreadyApplied(Version seedVersion)
        {
            return seedVersion >= Version;
        }

        public void Migrate(BiPortalDbContext ctx)
        {

        }
    }
}
