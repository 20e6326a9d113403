/*
 * Warns administrators, in the app and by email, that the subscription expires in a given number
 * of days. Subscribers are the users behind the audience entries of app role 1, with groups
 * resolved recursively down to their user members. The texts come from the "subscriptionExpiry"
 * mail template with its placeholders filled in.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using BiPortal.Classes.DirectoryServices;
using BiPortal.Classes.Notifications.Helpers;

namespace BiPortal.Classes.Notifications
{
    class SubscriptionExpiryNotification : Notification
    {
        private int ExpiresIn { get; set; }
        private List<UserOrGroup> Admins { get; set; } = new List<UserOrGroup>();

        internal SubscriptionExpiryNotification(int expiresIn) : base(NotificationChannel.InAppAndEmail)
        {
            ExpiresIn = expiresIn;
        }

        /// <summary>
        /// The placeholders are replaced in turn: {{Url}} becomes the settings/about link,
        /// {{Expires In}} the day count (14 gives "14"), and {{NodeUrl}} the base address.
        /// </summary>
        protected override async Task PopulateEmailAndNotificationDetailsAsync()
        {
            var template = await _ctx.MailTemplates.FirstOrDefaultAsync(x => x.Type == "subscriptionExpiry");
            var appUrl = DirectoryServicesFactory.GetUrlAndScheme();
            NotificationLink = $@"{appUrl}/app/settings/about";
            NotificationTitle = $"Your Landeto Publish subscription will expire in {ExpiresIn} days.";
            NotificationBody = "Click here for more information.";

            EmailSubject = template.Subject;
            EmailBody = template.Body.Replace("{{Url}}", NotificationLink);
            EmailBody = EmailBody.Replace("{{Expires In}}", ExpiresIn.ToString());
            EmailBody = EmailBody.Replace("{{NodeUrl}}", GetAbsoluteUrl);
        }

        /// <summary>
        /// Unlike the base class helper, this walks nested groups to any depth and does not remove
        /// duplicates, so a user reached through two paths appears twice in Subscribers.
        /// </summary>
        protected override async Task GetSubscribersAsync()
        {
            var admins = await _ctx.AppRoleAudiences
                                .Where(x => x.AppRoleId == 1) // Admin Role Id is 1
                                .Select(obj => obj.ObjectId.ToString())
                                .ToListAsync();

            var directoryActions = DirectoryServicesFactory.GetActions();
            var result = await directoryActions.GetObjectsByObjectIdsBackgroundTask(admins);

            var users = result.Where(x => x.ObjectType == ObjectType.User.ToString());
            Admins.AddRange(users);

            var groups = result.Where(x => x.ObjectType == ObjectType.Group.ToString());
            foreach (var group in groups)
                await GetUsersForGroup(group.ObjectId, directoryActions); // Recursively get the Admins for nested Groups ...

            // Admins is copied into Subscribers only after all recursion has finished.
            Subscribers.AddRange(Admins);
        }

        /// <summary>
        /// Depth-first: it first adds the group's direct user members to Admins, then descends into
        /// each member group with the same directory actions.
        /// </summary>
        private async Task GetUsersForGroup(Guid objectId, IDirectoryActions directoryActions)
        {
            var results = await directoryActions.GetMembersByGroupBackgroundTask(objectId.ToString());

            Admins.AddRange(results.Where(x => x.ObjectType == ObjectType.User.ToString()));

            var groups = results.Where(x => x.ObjectType == ObjectType.Group.ToString());
            
            foreach (var group in groups)
                await GetUsersForGroup(group.ObjectId, directoryActions);
        }
    }
}
