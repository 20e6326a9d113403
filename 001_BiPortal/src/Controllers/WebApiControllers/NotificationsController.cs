/*
 * Web API endpoints that let the calling user list, mark as read and delete their own stored
 * notifications. Every query filters on the user id from GetUserId, so a request only ever sees or
 * changes that user's rows. Each changing action edits the entities the context tracks and then
 * writes them with a single SaveChangesAsync at the end.
 */
using BiPortal.Classes.Utils;
using BiPortal.Models.DTOs;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using Hangfire.States;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;

namespace BiPortal.Controllers.WebApiControllers
{
    /// <summary>
    /// The two role flags are combined with a bitwise OR into one AllowedRoles value that applies
    /// to every action in the class.
    /// </summary>
    [BipAuthorize(AllowedRoles = RoleTypes.Consumer | RoleTypes.GlossaryReader)]
    public class NotificationsController : BaseController
    {
        [HttpGet]
        [Route(template: "api/notifications")]
        public async Task<List<StoredNotification>> Get()
        {
            var userId = GetUserId();

            // Newest first by Created; a user with no notifications gets an empty list, not an
            // error.
            return await db.StoredNotifications.Where(x => x.UserId == userId).OrderByDescending(x => x.Created).ToListAsync();

        }

        [HttpPost]
        [Route(template: "api/notifications/read/all")]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> PostRead()
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var userId = GetUserId();

            // This stays a query until the foreach enumerates it; the context then tracks each
            // loaded row, so the IsRead changes are picked up by SaveChangesAsync as one update
            // per row.
            var notifications = db.StoredNotifications.Where(x => x.UserId == userId && x.IsRead == false);

            // With no unread notifications the loop does nothing, the save writes nothing, and the
            // call still returns 200.
            foreach(var notification in notifications)
            {
                notification.IsRead = true;
            }

            await db.SaveChangesAsync();

            return Ok();
        }

        [HttpPost]
        [Route(template: "api/notifications/read/{id}")]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> PostReadById(int id)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var userId = GetUserId();

            // Matching on both UserId and Id means another user's notification id gets the same
            // answer as an id that does not exist.
            var notification = db.StoredNotifications.FirstOrDefault(x => x.UserId == userId && x.Id == id);

            // A missing notification is reported as 400 with the id in the message, not as 404.
            if (notification == null) return BadRequest($"Could not find notification with id: {id}");

            // Marking a notification that is already read also succeeds.
            notification.IsRead = true;

            await db.SaveChangesAsync();

            return Ok();
        }

        [HttpDelete]
        [Route(template: "api/notifications/{id}")]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> DeleteById(int id)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var userId = GetUserId();

            var notification = await db.StoredNotifications.FirstOrDefaultAsync(x => x.Id == id && x.UserId == userId);

            if (notification == null) return BadRequest($"Could not find notification with id: {id}");

            // Remove only marks the entity as deleted; the row goes away when SaveChangesAsync
            // runs.
            db.StoredNotifications.Remove(notification);

            await db.SaveChangesAsync();

            return Ok();
        }


        [HttpDelete]
        [Route(template: "api/notifications/all")]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> Delete()
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var userId = GetUserId();

            var notifications = db.StoredNotifications.Where(x=>x.UserId == userId);

            // RemoveRange enumerates the query, loading each of the user's notifications, and each
            // one is deleted at the save that follows.
            db.StoredNotifications.RemoveRange(notifications);

            await db.SaveChangesAsync();

            return Ok();
        }

    }
}
