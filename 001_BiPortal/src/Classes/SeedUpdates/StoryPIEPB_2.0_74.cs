/*
 * Moves the licence values kept in the ActivationKey, ComputerKey and ValidationMessage system
 * settings into a ServerLicence row keyed by the site identifier, then deletes those settings.
 * Nothing happens when a licence for this site already exists or no activation key is stored. The
 * licence row is saved before the settings are removed, so the old settings are deleted only once
 * their values have been written.
 */
using BiPortal.Classes.DirectoryServices;
using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.Entities;
using System.Linq;

namespace BiPortal.Classes.SeedUpdates
{
    class PIEPB74 : ISeedUpdate
    {
        public string StoryId => "PIEPB74";

        public PIEPB74()
        {

        }

        public void Run(BiPortalDbContext ctx)
        {
            string computerId = DirectoryServicesFactory.SiteIdentifier;

            ServerLicence serverLicence = ctx.ServerLicences.FirstOrDefault(x => x.ComputerId == computerId);
            if (serverLicence != null) return;

            string activationKey = GetKey(ctx, "ActivationKey");
            // GetKey returns an empty string for a missing setting, so a missing or empty
            // activation key ends the move here.
            if (activationKey == string.Empty) return;

            string compKey = GetKey(ctx, "ComputerKey");
            // The computer key and validation message may be empty, and they are copied as found.
            string valMsg = GetKey(ctx, "ValidationMessage");

            ServerLicence newServerLicence = new ServerLicence
            {
                ComputerId = computerId,
                ComputerKey = compKey,
                ActivationKey = activationKey,
                ValidationMessage = valMsg
            };

            ctx.ServerLicences.Add(newServerLicence);
            ctx.SaveChanges();

            DeleteKey(ctx, "ActivationKey");
            DeleteKey(ctx, "ComputerKey");
            DeleteKey(ctx, "ValidationMessage");
        }

        /// <summary>
        /// Looks up a system setting by name and returns its value, or an empty string when no
        /// setting has that name.
        /// </summary>
        private string GetKey(BiPortalDbContext ctx, string keyName)
        {
            string val = string.Empty;
            SystemInstance systemInstance = ctx.SystemInstance.FirstOrDefault(x => x.Name == keyName);
            if (systemInstance != null)
                val = systemInstance.Value;

            return val;
        }

        /// <summary>
        /// Deletes the named setting and saves at once, and skips a setting that does not exist.
        /// </summary>
        private void DeleteKey(BiPortalDbContext ctx, string keyName)
        {
            SystemInstance systemInstance = ctx.SystemInstance.FirstOrDefault(x => x.Name == keyName);
            if (systemInstance != null)
            {
                ctx.SystemInstance.Remove(systemInstance);
                ctx.SaveChanges();
            }
        }
    }
}
