/*
 * Migrates six legacy SMTP settings from separate SystemInstance rows into one SmtpMailServer
 * object, deletes the old rows and persists the object through MailServerFactory. Each setting is
 * read by name, and a missing one leaves its property at the default. Port and SSL values are
 * applied only when they parse as int and bool. The old rows are removed and saved before the new
 * object is persisted.
 */
using BiPortal.Classes.Notifications.Services;
using BiPortal.Models;
using BiPortal.Models.Entities;
using System.Collections.Generic;
using System.Linq;

namespace BiPortal.Classes.SeedUpdates
{
    public class LANDETO193 : ISeedUpdate
    {
        private const string SenderEmailKey = "SenderEmail";
        private const string AlternativeSenderEmailKey = "AlternativeSenderEmail";
        private const string SenderPasswordKey = "SenderPassword";
        private const string SmtpServerKey = "SmtpServer";
        private const string SmtpPortKey = "SmtpPort";
        private const string SmtpSslKey = "SmtpSsl";

        public string StoryId => "LANDETO193";

        /// <summary>
        /// The full set of legacy row names; rows matching any of them are read and afterwards
        /// deleted.
        /// </summary>
        private static IEnumerable<string> ObsoleteKeys => new[] {
            SenderEmailKey, AlternativeSenderEmailKey, SenderPasswordKey,
            SmtpServerKey, SmtpPortKey, SmtpSslKey
        };

        public void Run(BiPortalDbContext ctx)
        {
            ConvertMsSettings(ctx);
        }

        private void ConvertMsSettings(BiPortalDbContext ctx)
        {
            // Create Object
            var mailServer = new SmtpMailServer();

            // Get the settings
            var settings = ctx.SystemInstance.Where(x => ObsoleteKeys.Contains(x.Name));

            // Fetch the settings - no exception if missing, keep as default
            mailServer.SenderEmail = settings.Where(x => x.Name == SenderEmailKey)
                                            .Select(k => k.Value).SingleOrDefault();
            // SingleOrDefault yields null when the row is absent but throws if two rows share this
            // name.
            mailServer.AlternativeSenderEmail = settings.Where(x => x.Name == AlternativeSenderEmailKey)
                                            .Select(systemInstance => systemInstance.Value).SingleOrDefault();
            mailServer.SenderPassword = settings.Where(x => x.Name == SenderPasswordKey)
                                            .Select(k => k.Value).SingleOrDefault();
            mailServer.SmtpServer = settings.Where(x => x.Name == SmtpServerKey)
                                            .Select(k => k.Value).SingleOrDefault();

            var port = settings.Where(x => x.Name == SmtpPortKey)
                                            .Select(k => k.Value).SingleOrDefault();
            // For example, "587" sets SmtpPort to 587, while a missing or non-numeric value keeps
            // the default.
            if (int.TryParse(port, out var smtpPort)) mailServer.SmtpPort = smtpPort;

            var ssl = settings.Where(x => x.Name == SmtpSslKey)
                                            .Select(k => k.Value).SingleOrDefault();
            // bool.TryParse accepts only "true" or "false" in any letter case, so a value such as
            // "1" leaves SmtpSsl unchanged.
            if (bool.TryParse(ssl, out var enableSsl)) mailServer.SmtpSsl = enableSsl;

            // Cleanup old settings (no longer required)
            ctx.SystemInstance.RemoveRange(settings);
            ctx.SaveChanges();

            // Note: no live operation occurs on persist, & this is executed during startup
            MailServerFactory.Persist(ctx, mailServer, false).GetAwaiter().GetResult();
        }
    }
}
