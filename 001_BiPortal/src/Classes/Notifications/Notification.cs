/*
 * Sends one notification to a set of directory users over SignalR, email, or both, and saves
 * in-app copies to the database. A subclass supplies the subscriber list and the texts through the
 * two abstract hooks. SendNotificationsAsync calls those hooks in a fixed order and looks up live
 * connections between them, so in-app pushes go only to connected users. The channel given at
 * construction decides which of the three subscriber views return anything. After each save,
 * stored notifications are trimmed per user to the newest fifty.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using BiPortal.Classes.DirectoryServices;
using BiPortal.Classes.Notifications.Helpers;
using BiPortal.Classes.Notifications.Hubs;
using BiPortal.Classes.Notifications.Services;
using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.Entities;
using Microsoft.AspNet.SignalR;

namespace BiPortal.Classes.Notifications
{
    /// <summary>
    /// The database context is created in the constructor and released only by Dispose, so an
    /// instance should be disposed once SendNotificationsAsync has finished.
    /// </summary>
    internal abstract class Notification : IDisposable
    {
        /// <summary>
        /// Per-user cap on stored notifications, set to 50 in the constructor; the cleanup keeps
        /// this many of the newest rows for each user.
        /// </summary>
        private readonly int notificationLimit;
        protected readonly NotificationChannel _channel;
        protected readonly BiPortalDbContext _ctx;
        private readonly IMailServer _mailServer;
        private readonly bool _awaitMail;
        private readonly IDirectoryActions _directoryActions;
        protected abstract Task GetSubscribersAsync();
        protected abstract Task PopulateEmailAndNotificationDetailsAsync();

        protected string GetAbsoluteUrl => DirectoryServicesFactory.GetUrlAndScheme();
        /// <summary>
        /// For the in-app channels every subscriber gets a stored copy, whether or not they are
        /// connected; for Email alone nothing is stored.
        /// </summary>
        private IEnumerable<UserOrGroup> StoreNotificationSubscribers
        {
            get
            {
                switch (_channel)
                {
                    case NotificationChannel.InApp:
                    case NotificationChannel.InAppAndEmail:
                        return Subscribers;
                }

                return Enumerable.Empty<UserOrGroup>();
            }
        }
        /// <summary>
        /// Evaluated lazily against _subscriberConnections, so it is empty until GetOnlineIdsAsync
        /// has run; it keeps only subscribers with at least one connection row.
        /// </summary>
        private IEnumerable<UserOrGroup> InAppSubscribers
        {
            get
            {
                switch (_channel)
                {
                    case NotificationChannel.InApp:
                    case NotificationChannel.InAppAndEmail:
                        return Subscribers.Where(x => _subscriberConnections.Select(y => y.UserGuid).Contains(x.ObjectId));
                }

                return Enumerable.Empty<UserOrGroup>();
            }
        }
        /// <summary>
        /// Email goes to every subscriber on the Email and InAppAndEmail channels, with no check
        /// for connections.
        /// </summary>
        private IEnumerable<UserOrGroup> EmailSubscribers
        {
            get
            {
                switch (_channel)
                {
                    case NotificationChannel.Email:
                    case NotificationChannel.InAppAndEmail:
                        return Subscribers;
                }

                return Enumerable.Empty<UserOrGroup>();
            }
        }

        protected List<UserOrGroup> Subscribers { get; set; } = new List<UserOrGroup>();
        protected string EmailSubject { get; set; } = string.Empty;
        protected string EmailBody { get; set; } = string.Empty;
        protected string NotificationTitle { get; set; } = string.Empty;
        protected string NotificationLink { get; set; } = string.Empty;
        protected string NotificationBody { get; set; } = string.Empty;

        /// <summary>
        /// Filled by GetOnlineIdsAsync; several rows may share one UserGuid when a user has more
        /// than one connection.
        /// </summary>
        List<Connection> _subscriberConnections = new List<Connection>();

        internal Notification(NotificationChannel channel, IMailServer mailServerOverride = null)
        {
            _channel = channel;
            _ctx = new BiPortalDbContext();
            // A passed-in server replaces the factory one, as TestEmailNotification does for its
            // test mail.
            _mailServer = mailServerOverride ?? MailServerFactory.Get(true);
            _awaitMail = true; //Set this to false if we want mail to be sent async
            _directoryActions = DirectoryServicesFactory.GetActions();
            notificationLimit = 50;
        }

        /// <summary>
        /// The order matters: subscribers must exist before connections can be matched, and the
        /// texts must be set before sending or storing, because all three read those properties.
        /// With no subscribers it returns early, so no template is read and nothing is stored.
        /// </summary>
        internal async Task SendNotificationsAsync()
        {
            await GetSubscribersAsync();

            if (Subscribers.Count == 0) return;

            await GetOnlineIdsAsync();
            await PopulateEmailAndNotificationDetailsAsync();
            await SendInAppNotificationsAsync();
            await SendEmailNotificationsAsync();
            await StoreNotificationsAsync();
        }

        private async Task GetOnlineIdsAsync()
        {
            IEnumerable<Guid> subscriberIds = Subscribers.Select(x => x.ObjectId);

            _subscriberConnections = await _ctx.Connections.Where(conn => subscriberIds.Contains(conn.UserGuid)).Distinct().ToListAsync();
        }

        private async Task SendInAppNotificationsAsync()
        {
            var hubContext = GlobalHost.ConnectionManager.GetHubContext<UserNotificationHub, IUserNotificationHubClient>();

            foreach (var subscriber in InAppSubscribers)
            {
                // Only the first matching connection is addressed, so a user with several open
                // connections receives the push on one of them.
                await hubContext.Clients.Client(_subscriberConnections.First(x => x.UserGuid == subscriber.ObjectId).ConnectionID).AddNotificationMessage
                (
                    name: NotificationTitle,
                    message: NotificationBody,
                    url: NotificationLink
                );
            }
        }

        private async Task SendEmailNotificationsAsync()
        {
            // A disabled mail server skips only the emails; StoreNotificationsAsync still runs
            // afterwards.
            if (!_mailServer.Enabled) return;

            // Emails are sent one after another inside a thread-pool task. Because _awaitMail is
            // true, the caller waits for every send, and a failing send surfaces from
            // SendNotificationsAsync before anything is stored.
            var mailTask = Task.Run(async () =>
            {
                foreach (var subscriber in EmailSubscribers)
                {
                    await _mailServer.SendEmailAsync(subscriber.Mail, EmailSubject, EmailBody);
                }
            });

            if (_awaitMail)
            {
                await mailTask;
            }
        }

        private async Task StoreNotificationsAsync()
        {
            // Builds one unread row per in-app subscriber, each stamped with the local time as the
            // list is built.
            var notifications = StoreNotificationSubscribers.Select(subscriber => new StoredNotification
            {
                Link = NotificationLink,
                Body = NotificationBody,
                Title = NotificationTitle,
                IsRead = false,
                UserId = subscriber.ObjectId,
                Created = DateTimeOffset.Now
            }).ToList();

            _ctx.StoredNotifications.AddRange(notifications);

            await _ctx.SaveChangesAsync();

            // Trimming runs in a DatabaseTask with its own context, and its task is not awaited
            // here, so this method returns without waiting for the cleanup.
            CleanupNotificationsAsync();
        }

        protected string CreateAbsoluteUrl(string relativePath)
        {
            var absoluteUrl = DirectoryServicesFactory.GetUrlAndScheme();
            return $@"{absoluteUrl}/app/{relativePath}";
        }

        /// <summary>
        /// On a control node the source system id becomes a path segment: 3 and "reports/7" give
        /// {base}/app/3/reports/7. Otherwise the result equals that of the one-argument overload.
        /// </summary>
        protected string CreateAbsoluteUrl(int SourceSystem, string relativePath)
        {
            var absoluteUrl = DirectoryServicesFactory.GetUrlAndScheme();
            return NodeConfiguration.IsControl ? $@"{absoluteUrl}/app/{SourceSystem}/{relativePath}" : $@"{absoluteUrl}/app/{relativePath}";
        }

        public void Dispose()
        {
            _ctx.Dispose();
        }

        /// <summary>
        /// Throws when no role has this id. A role with no audience entries returns an empty list
        /// without calling the directory; otherwise the audience ids are resolved as strings by
        /// GetUsersAsync, which also expands groups.
        /// </summary>
        protected async Task<List<UserOrGroup>> GetUserOrGroupListFromAppRoleAsync(int roleId)
        {
            var appRole = await _ctx.AppRoles.FirstOrDefaultAsync(ap => ap.Id == roleId);
            if (appRole == null) throw new Exception($"Id {roleId} is not exsist.");

            var userOrGroupString = await _ctx.AppRoleAudiences.Where(ara => ara.AppRoleId == appRole.Id).Select(ara => ara.ObjectId.ToString()).ToListAsync();
            if (userOrGroupString.Count <= 0) return new List<UserOrGroup>();
            return await GetUsersAsync(userOrGroupString);
        }

        /// <summary>
        /// Throws only on a null directory result; an empty result yields null.
        /// </summary>
        protected async Task<UserOrGroup> GetUserOrGroupAsync(Guid guid)
        {
            var result = await _directoryActions.GetObjectsByObjectIdsBackgroundTask(new List<string> { guid.ToString() });
            if (result == null) throw new Exception("Invalid Guid");
            return result.FirstOrDefault();
        }

        /// <summary>
        /// Objects that are neither users nor groups are dropped. Each group costs one directory
        /// call for its direct members, which are added without a type check, and a null member
        /// list skips that group. The final Distinct uses UserOrGroupComparer, so a user listed
        /// directly and also through a group appears once.
        /// </summary>
        private async Task<List<UserOrGroup>> GetUsersAsync(List<string> usersOrGroupsString)
        {
            var usersOrGroups = await _directoryActions.GetObjectsByObjectIdsBackgroundTask(usersOrGroupsString);
            if (usersOrGroups == null) throw new Exception("Could not retrieve users or groups");
            var groups = usersOrGroups.Where(uOG => uOG.ObjectType.Equals(ObjectType.Group.ToString())).ToList();
            var users = usersOrGroups.Where(uOG => uOG.ObjectType.Equals(ObjectType.User.ToString())).ToList();
            if (!groups.Any() && !users.Any()) throw new Exception("No user nor group");

            foreach (var group in groups)
            {
                var usersFromGroup = await _directoryActions.GetMembersByGroupBackgroundTask(group.ObjectId.ToString());
                if (usersFromGroup == null) continue;
                users = users.Union(usersFromGroup).ToList();
            }

            return users.Distinct(new UserOrGroupComparer()).ToList();
        }

        /// <summary>
        /// Groups all stored notifications by user and loads only the groups larger than the limit.
        /// Each group is ordered newest first and everything past the first notificationLimit rows
        /// is removed; for example, a user with 53 rows loses the 3 oldest.
        /// </summary>
        private Task CleanupNotificationsAsync() => new DatabaseTask(async dbContext =>
                                                {
                                                    var expiredSubscriptions = await dbContext
                                                                                        .StoredNotifications
                                                                                        .GroupBy(sub => sub.UserId)
                                                                                        .Where(subGroup => subGroup.Count() > notificationLimit)
                                                                                        .ToDictionaryAsync(subGroup => subGroup.Key, subGroup => subGroup.OrderByDescending(sub => sub.Created).ToList());

                                                    foreach (var subGroup in expiredSubscriptions)
                                                    {
                                                        dbContext.StoredNotifications.RemoveRange(subGroup.Value.Skip(notificationLimit));
                                                    }
                                                    await dbContext.SaveChangesAsync();
                                                }).RunAsync();
    }
}
