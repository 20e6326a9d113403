/*
 * SignalR hub, open only to authorized callers, that records each user's live connections in the
 * database and pushes notification messages to them. OnConnected resolves the user's id through
 * the directory actions and adds a Connection row to that user's UserConfig. OnDisconnected
 * deletes the row found by connection id. Send reads these rows to reach every open connection of
 * the given users, so the connection table is the state that connection events and sending share.
 */
using BiPortal.Classes.DirectoryServices;
using BiPortal.Classes.Notifications.Services;
using BiPortal.Models;
using BiPortal.Models.Entities;
using Microsoft.AspNet.SignalR;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace BiPortal.Classes.Notifications.Hubs
{
    [Authorize]
    public class UserNotificationHub : Hub<IUserNotificationHubClient>
    {
        /// <summary>
        /// Every id string must parse as a Guid, or Guid.Parse throws before any lookup; both sides
        /// are full 36-character Guid strings, so StartsWith amounts to equality, and a user with
        /// three open connections receives the message three times.
        /// </summary>
        public void Send(string[] userId, string message, string url)
        {
            using (BiPortalDbContext db = new BiPortalDbContext())
            {
                Guid[] userGuidList = userId.Select(s => Guid.Parse(s)).ToArray();
                List<Connection> connections = db.Connections.Where(x => userGuidList.Any(r => x.UserGuid.ToString().StartsWith(r.ToString()))).ToList();

                if (connections == null || connections.Count == 0)
                {
                    // Only the caller hears about it when no listed user has a stored connection.
                    Clients.Caller.ShowErrorMessage("The user is no longer connected.");
                }
                else
                {
                    foreach (var c in connections)
                    {
                        // Each message is sent to one connection id, passing the recipient's Guid
                        // along with the message and url.
                        Clients.Client(c.ConnectionID).AddNotificationMessage(c.UserGuid.ToString(), message, url);
                    }
                }
            }
        }


        public async override Task OnConnected()
        {
            var user = Context.User as ClaimsPrincipal;
            IDirectoryActions directoryActions = DirectoryServicesFactory.GetActions();
            var userId = directoryActions.GetSignalRCurrentUserId(user);

            using (BiPortalDbContext db = new BiPortalDbContext())
            {
                // Include loads the user's existing connections so the new one is added to that
                // collection and saved under the user's key; SingleOrDefault throws if two
                // UserConfigs share the id.
                UserConfig userConnection = db.UserConfigs.Include(u => u.Connections).SingleOrDefault(u => u.UserGuid == userId);

                userConnection.Connections.Add(
                    new Connection()
                    {
                        ConnectionID = Context.ConnectionId,
                        UserAgent = Context.Request.Headers["User-Agent"],
                        Connected = true
                    });

                db.SaveChanges();
            }

            await base.OnConnected();
        }

        public override Task OnDisconnected(bool stopCalled)
        {
            using (BiPortalDbContext db = new BiPortalDbContext())
            {
                // Find looks up by primary key using the SignalR connection id; an id with no
                // stored row is skipped.
                var userConnection = db.Connections.Find(Context.ConnectionId);

                if (userConnection != null)
                {
                    db.Connections.Remove(userConnection);
                    db.SaveChanges();
                }
            }

            return base.OnDisconnected(stopCalled);
        }
    }
}
