/*
 * Turns off the HTTP-call flag on every asset library and resets every BI asset type's HTTP call
 * id to 0, saving after each pass.
 */
using BiPortal.Models;
using System;

namespace BiPortal.Classes.Upgrades
{
    class Version4411 : IVersionUpgrade
    {
        public Version Version { get { return new Version("4.4.11"); } }
        public Version4411() { }
        public bool AlreadyApplied(Version seedVersion)
        {
            return seedVersion >= Version;
        }

        public void Migrate(BiPortalDbContext ctx)
        {
            // The loop iterates the tracked set directly, and changes are saved only after it
            // ends.
            foreach (var library in ctx.AssetLibraries)
            {
                library.RequiresHttpCall = false;
            }
            ctx.SaveChanges();

            foreach (var biAssetType in ctx.BIAssetTypes)
            {
                biAssetType.HttpCallId = 0;
            }

            ctx.SaveChanges();
        }
    }
}
