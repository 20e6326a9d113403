/*
 * Builds a trial-expiry notice, sent in-app and by email, for everyone holding app role 1.
 * GetSubscribersAsync looks up the audience object ids for that role and resolves them through the
 * directory service. It keeps users directly and walks groups recursively through
 * GetUsersForGroup, gathering every user in the Admins list before copying that list into
 * Subscribers. PopulateEmailAndNotificationDetailsAsync fills the in-app title and link, and fills
 * the email text from the "trialExpiry" template using the day count given to the constructor.
 */
using BiPortal.Classes.DirectoryServices;
using BiPortal.Classes.Notifications.Helpers;
using BiPortal.Models.Entities;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace BiPortal.Classes.Notifications
{
    class TrialExpiryNotification : Notification
    {
        internal TrialExpiryNotification(int expiresIn) : base(NotificationChannel.InAppAndEmail)
        {
            ExpiresIn = expiresIn;
        }

        /// <summary>
        /// Days left, as passed to the constructor; it is shown in the in-app title and substituted
        /// for {{Expires In}} in the email.
        /// </summary>
        private int ExpiresIn { get; set; }

        protected override async Task PopulateEmailAndNotificationDetailsAsync()
        {
            var template = await _ctx.MailTemplates.FirstOrDefaultAsync(x => x.Type == "trialExpiry");
            var appUrl = DirectoryServicesFactory.GetUrlAndScheme();
            NotificationLink = appUrl + "/app/settings/about";

            NotificationTitle = $"Your Landeto Publish trial will expire in {ExpiresIn} days.";
            NotificationBody = $"Click here for more information.";

            EmailSubject = template.Subject;
            // A "trialExpiry" template row must exist. The link to the settings page is also used
            // as the email's {{Url}}.
            EmailBody = template.Body.Replace("{{Url}}", NotificationLink);
            EmailBody = EmailBody.Replace("{{Expires In}}", ExpiresIn.ToString());
            EmailBody = EmailBody.Replace("{{NodeUrl}}", GetAbsoluteUrl);
        }

        protected override async Task GetSubscribersAsync()
        {
            var admins = await _ctx.AppRoleAudiences.Where(x => x.AppRoleId == 1).Select(obj => obj.ObjectId.ToString()).ToListAsync();
            var directoryActions = DirectoryServicesFactory.GetActions();
            var result = await directoryActions.GetObjectsByObjectIdsBackgroundTask(admins);

            var users = result.Where(x => x.ObjectType == ObjectType.User.ToString());
            Admins.AddRange(users);

            var groups = result.Where(x => x.ObjectType == ObjectType.Group.ToString());

            foreach (var group in groups)
                await GetUsersForGroup(group.ObjectId, directoryActions);

            // Users are not deduplicated, so a user reached both directly and through a group, or
            // through two groups, is added more than once.
            Subscribers.AddRange(Admins);
        }

        /// <summary>
        /// Adds the user members of one group to Admins and recurses into each nested group, so
        /// users at any depth of nesting end up in the list.
        /// </summary>
        private async Task GetUsersForGroup(Guid objectId, IDirectoryActions directoryActions)
        {
            var results = await directoryActions.GetMembersByGroupBackgroundTask(objectId.ToString());

            Admins.AddRange(results.Where(x => x.ObjectType == ObjectType.User.ToString()));

            var groups = results.Where(x => x.ObjectType == ObjectType.Group.ToString());

            foreach (var group in groups)
                await GetUsersForGroup(group.ObjectId, directoryActions);
        }

        /// <summary>
        /// Working list shared by GetSubscribersAsync and the recursion; it starts empty for each
        /// instance and is read only when it is copied into Subscribers.
        /// </summary>
        private List<DirectoryServices.UserOrGroup> Admins { get; set; } = new List<DirectoryServices.UserOrGroup>();
    }
}
