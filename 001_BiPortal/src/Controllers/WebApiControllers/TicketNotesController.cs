/*
 * Reads and adds notes on support tickets over a Web API that only consumers can reach. Each
 * action lets the caller through only if they are an admin or help-desk operator, or they created
 * the ticket. After a post saves the note, SendNotification compares the author with the ticket's
 * creator and assignee to choose who is told. The sender methods run on background tasks, so the
 * response does not wait for delivery.
 */
using BiPortal.Classes.Notifications.Types;
using BiPortal.Classes.Utils;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using BiPortal.Models.Extensions;
using System;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;

namespace BiPortal.Controllers.WebApiControllers
{
    [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
    public class TicketNotesController : BaseController
    {
        [HttpGet, Route("api/ticketnotes")]
        public IHttpActionResult Get()
        {
            // A missing or non-numeric Id leaves ticketId at 0, so the lookup below matches only a
            // ticket whose Id is 0.
            int ticketId = 0;
            if (Request.TryGetQueryValue("Id", out string strId) &&
                Int32.TryParse(strId, out int id))
            {
                ticketId = id;
            }

            var user = GetUserId();

            var ticket = db.Tickets.ApplyRequestFilters(Request).FirstOrDefault(x => x.Id == ticketId);

            // Admins and operators pass even when no ticket matched; anyone else needs a matched
            // ticket they created.
            bool authorized = IsAdminOrHelpDeskOperator() || (ticket != null && ticket.CreatedBy == GetUserId());

            if (!authorized) return BadRequest("You do not have access to this ticket.");

            // The query is deferred, so the projection and the TicketId filter run together only
            // when the result is enumerated.
            var query = db.TicketNotes.ApplyRequestFilters(Request)
                .Select(x => new Models.DTOs.TicketNoteDto() { Id = x.Id, Note = x.Note, CreatedBy = x.CreatedBy, CreatedDate = x.CreatedDate, TicketId = x.TicketId, SourceSystemId = x.SourceSystemId })
                .Where(x => x.TicketId == ticketId);
            return Ok(query);
        }

        [HttpPost, Route("api/ticketnotes"), ResponseType(typeof(void))]
        public async Task<IHttpActionResult> PostTicketNote(Models.DTOs.TicketNoteDto ticketNoteDto)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var curUserId = GetUserId();

            var ticketId = ticketNoteDto.TicketId;
            // Ownership is checked with a database query, and admins and operators skip that
            // query.
            bool allowed = IsAdminOrHelpDeskOperator() ||
                await db.Tickets.AnyAsync(x => x.Id == ticketId && x.CreatedBy == curUserId);
            if (!allowed) return BadRequest("You are not authorized to post this ticket.");

            ticketNoteDto.CreatedDate = DateTime.UtcNow;

            // The author is always the current user, whatever CreatedBy the client sent.
            TicketNote ticketNote = new TicketNote
            {
                Id = ticketNoteDto.Id,
                Note = ticketNoteDto.Note,
                CreatedBy = curUserId,
                CreatedDate = DateTime.UtcNow,
                TicketId = ticketNoteDto.TicketId,
                SourceSystemId = ticketNoteDto.SourceSystemId
            };

            db.TicketNotes.Add(ticketNote);
            // The note is saved before any notification, so each notifier gets the Id of a note
            // that is already stored.
            await db.SaveChangesAsync();

            SendNotification(ticketNote);

            return StatusCode(System.Net.HttpStatusCode.NoContent);
        }

        void SendNotification(TicketNote ticketNote)
        {
            var ticket = db.Tickets.Where(x => x.Id == ticketNote.TicketId).Single();

            // If the ticket's creator writes the note, only operators are told; if the assignee
            // writes it, only the user is told; anyone else triggers both.
            if (ticketNote.CreatedBy == ticket.CreatedBy)
            {
                SendOperatorNotification(ticketNote.Id);
            }
            else if(ticketNote.CreatedBy == ticket.AssignedTo)
            {
                SendUserNotification(ticketNote.Id);
            }
            else
            {
                SendOperatorNotification(ticketNote.Id);
                SendUserNotification(ticketNote.Id);
            }

        }

        void SendUserNotification(int ticketNoteId)
        {
            // The request finishes without awaiting this task, and an exception thrown inside it
            // does not reach the caller. The using block disposes the notification after sending.
            Task.Run(async () =>
            {
                using (Classes.Notifications.Types.UserTicketNotesNotification noti = new Classes.Notifications.Types.UserTicketNotesNotification(ticketNoteId))
                {
                    await noti.SendNotificationsAsync();
                }
            });
        }

        void SendOperatorNotification(int ticketNoteId)
        {
            // This follows the same background pattern as SendUserNotification, for operators.
            Task.Run(async () =>
            {
                using (Classes.Notifications.Types.OperatorTicketNotesNotification noti = new OperatorTicketNotesNotification(ticketNoteId))
                {
                    await noti.SendNotificationsAsync();
                }
            });
        }

    }
}
