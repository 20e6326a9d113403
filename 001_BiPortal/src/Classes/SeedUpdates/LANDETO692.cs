/*
 * Converts a Graph API mail server setting stored as JSON in an older layout into a
 * GraphApiMailServer and persists it through MailServerFactory. It reads the SystemInstance row
 * named MailServer and parses its JSON. It goes on only when the Type field parses to GraphApi and
 * a Username field exists; otherwise nothing changes. The old username becomes Upn, and the other
 * fields map across by name.
 */
using BiPortal.Classes.DirectoryServices.Azure;
using BiPortal.Classes.Notifications.Services;
using BiPortal.Classes.Utils;
using BiPortal.Models;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace BiPortal.Classes.SeedUpdates
{
    public class LANDETO692 : ISeedUpdate
    {
        /// <summary>
        /// Row name and JSON property names of the older persisted layout.
        /// </summary>
        private const string _systemInstance = "MailServer";
        private const string _persistedType = "Type";
        private const string _persistedAuthType = "AuthType";
        private const string _persistedUsername = "Username";
        private const string _persistedPassword = "Password";
        private const string _persistedUsernameSecret = "UsernameSecret";
        private const string _persistedPasswordSecret = "PasswordSecret";
        private const string _persistedClientId = "ClientId";
        private const string _persistedTenantId = "TenantId";
        private const string _persistedVaultUri = "VaultUri";

        public string StoryId => "LANDETO692";

        public void Run(BiPortalDbContext ctx)
        {
            // Get the instance from the DB
            var instance = ctx.SystemInstance.FirstOrDefault(x => x.Name == _systemInstance);

            // No stored mail server means there is nothing to migrate.
            if (instance == null) return;

            // Parse the old persisted server object & validate
            var persistedServer = JObject.Parse(instance.Value);

            var type = persistedServer.GetValueAsType<string>(_persistedType).ParseEnum<MailServerType>();
            // Other mail server types, such as SMTP, keep their stored record as is.
            if (type != MailServerType.GraphApi) return;

            // Username is the field carried over into Upn below, so only records that still hold
            // it are converted.
            if (!persistedServer.ContainsKey(_persistedUsername)) return;

            // Create and save the new format
            var server = new GraphApiMailServer()
            {
                AuthType = persistedServer.GetValueAsType<string>(_persistedAuthType).ParseEnum<AzureAuthType>(),
                TenantId = persistedServer.GetValueAsType<string>(_persistedTenantId),
                ClientId = persistedServer.GetValueAsType<string>(_persistedClientId),
                VaultUri = persistedServer.GetValueAsType<string>(_persistedVaultUri),
                Password = persistedServer.GetValueAsType<string>(_persistedPassword),
                Upn = persistedServer.GetValueAsType<string>(_persistedUsername),
                UpnSecretName = persistedServer.GetValueAsType<string>(_persistedUsernameSecret),
                PasswordSecretName = persistedServer.GetValueAsType<string>(_persistedPasswordSecret)
            };

            // Note: no live operation occurs on persist, & this is executed during startup
            MailServerFactory.Persist(ctx, server, false).GetAwaiter().GetResult();
        }
    }
}
