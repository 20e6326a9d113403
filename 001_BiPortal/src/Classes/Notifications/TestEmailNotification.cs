/*
 * Sends a connection test email to the current user alone, through a mail server passed in by the
 * caller instead of the configured one. The Email channel means nothing is pushed in-app or
 * stored. The texts come from the "connectionTest" template.
 */
using System.Data.Entity;
using System.Threading.Tasks;
using BiPortal.Models.DTOs;
using BiPortal.Models.Entities;
using BiPortal.Classes.Notifications.Helpers;
using BiPortal.Classes.Notifications.Services;
using BiPortal.Models;
using System;
using BiPortal.Classes.DirectoryServices;

namespace BiPortal.Classes.Notifications
{
    class TestEmailNotification : Notification
    {
        private CurrentUser CurrentUser { get; set; }

        internal TestEmailNotification(CurrentUser currentUser, IMailServer ms) : base(NotificationChannel.Email, ms)
        {
            CurrentUser = currentUser;
        }

        protected override async Task PopulateEmailAndNotificationDetailsAsync()
        {
            var template = await _ctx.MailTemplates.FirstOrDefaultAsync(x => x.Type == "connectionTest");
            var appUrl = DirectoryServicesFactory.GetUrlAndScheme();
            EmailSubject = template.Subject;
            // {{Url}} receives the bare base address, not a page link.
            EmailBody = template.Body.Replace("{{Url}}", appUrl);
            EmailBody = EmailBody.Replace("{{NodeUrl}}", GetAbsoluteUrl);
        }

        protected override async Task GetSubscribersAsync()
        {
            // Fails before any directory lookup when the user has no mail address.
            if (CurrentUser.Mail == String.Empty)
                throw new System.Exception("Current user has no email address.");

            var directoryActions = DirectoryServicesFactory.GetActions();
            // The directory object for the user's id becomes the only subscriber, and its Mail
            // value, not CurrentUser.Mail, is used as the recipient.
            var result = await directoryActions.GetObjectsByObjectIdsBackgroundTask(new System.Collections.Generic.List<string>() { CurrentUser.ObjectId });
            Subscribers.AddRange(result);
        }
    }
}
