/*
 * Version 4.7 upgrade that runs the glossary synchronisation.
 */
using BiPortal.Classes.DataGlossary;
using BiPortal.Models;

namespace BiPortal.Classes.Upgrades
{
    internal class Version47 : IVersionUpgrade
    {
        public System.Version Version => new System.Version("4.7");

        public bool AlreadyApplied(System.Version seedVersion)
        {
            // A seed version of 4.6 runs Migrate, while 4.7 or later skips it.
            return seedVersion >= Version;
        }

        public void Migrate(BiPortalDbContext dbContext)
        {
            GlossarySync.RunGlossarySync();
        }
    }
}
