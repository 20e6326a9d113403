/*
 * Serves the helpdesk ticket endpoints for users holding the Consumer or GlossaryReader role. Four
 * GET endpoints list tickets the current user created or is assigned, passed through
 * ApplyRequestFilters and sorted by most recent update. PUT cancels one of the caller's own
 * tickets and starts a notification. POST reads the helpdesk mode from SystemInstance and then
 * refuses the ticket, sends an external helpdesk email, or stores an internal ticket and logs
 * usage. Notifications run through Task.Run without being awaited, so responses do not wait for
 * them and their failures never reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using BiPortal.Classes.DirectoryServices;
using BiPortal.Classes.Notifications.Types;
using BiPortal.Classes.Utils;
using BiPortal.Models.DTOs;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using BiPortal.Models.Extensions;
using Serilog;

namespace BiPortal.Controllers.WebApiControllers
{
    [BipAuthorize(AllowedRoles = RoleTypes.Consumer | RoleTypes.GlossaryReader)]
    public class MyTicketsController : BaseController
    {
        [HttpGet]
        [Route("api/myTickets")]
        public IHttpActionResult MyTickets()
        {
            IDirectoryActions directoryActions = DirectoryServicesFactory.GetActions();
            var curUserId = directoryActions.GetCurrentUserId();

            // ToList runs the query before the Select, so TicketDto's constructor runs in memory.
            // LINQ to Entities cannot translate a constructor that takes parameters.
            var myTickets = db.Tickets.ApplyRequestFilters(Request).Include(x => x.Notes).Include(x => x.TicketTerms)
                .Where(t => t.CreatedBy == curUserId)
                .OrderByDescending(x => x.UpdatedDate).ToList()
                .Select(x => new TicketDto(x));

            return Ok(myTickets);
        }
        
        [HttpGet]
        [Route("api/myTickets/open")]
        public IHttpActionResult MyOpenTickets()
        {
            IDirectoryActions directoryActions = DirectoryServicesFactory.GetActions();
            var curUserId = directoryActions.GetCurrentUserId();

            // A ticket counts as open when its status string is NotStarted, InProgress or
            // AwaitingFeedback.
            var myTickets = db.Tickets.ApplyRequestFilters(Request).Include(x => x.Notes).Include(x => x.TicketTerms)
                .Where(t => t.CreatedBy == curUserId
                            && (t.Status == RequestTypes.NotStarted.ToString()
                                || t.Status == RequestTypes.InProgress.ToString()
                                || t.Status == RequestTypes.AwaitingFeedback.ToString()))
                .OrderByDescending(x => x.UpdatedDate).ToList()
                .Select(x => new TicketDto(x));

            return Ok(myTickets);
        }
        
        [HttpGet]
        [Route("api/myTickets/closed")]
        public IHttpActionResult MyClosedTickets()
        {
            IDirectoryActions directoryActions = DirectoryServicesFactory.GetActions();
            var curUserId = directoryActions.GetCurrentUserId();

            // A ticket counts as closed only when it is Cancelled or Completed. Any other status
            // appears only in the unfiltered list.
            var myTickets = db.Tickets.ApplyRequestFilters(Request).Include(x => x.Notes).Include(x => x.TicketTerms)
                .Where(t => t.CreatedBy == curUserId
                            && (t.Status == RequestTypes.Cancelled.ToString()
                                || t.Status == RequestTypes.Completed.ToString()))
                .OrderByDescending(x => x.UpdatedDate).ToList()
                .Select(x => new TicketDto(x));

            return Ok(myTickets);
        }
        
        [HttpGet]
        [Route("api/myTickets/me")]
        public IHttpActionResult GetAssignedToMe()
        {
            IDirectoryActions directoryActions = DirectoryServicesFactory.GetActions();
            var curUserId = directoryActions.GetCurrentUserId();

            // This list matches tickets on AssignedTo rather than CreatedBy, so it shows work
            // given to the caller rather than requests the caller made.
            var myTickets = db.Tickets.ApplyRequestFilters(Request).Include(x => x.TicketTerms).Include(x => x.Notes)
                .Where(t => t.AssignedTo == curUserId).OrderByDescending(x => x.UpdatedDate)
                .ToList()
                .Select(x => new TicketDto(x));

            return Ok(myTickets);
        }

        [HttpPut]
        [Route("api/myTickets")]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> CancelTicket()
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // When the Id query value is missing or is not an integer, ticketId stays 0 and the
            // lookup searches for Id 0.
            int ticketId = 0;
            if (Request.TryGetQueryValue("Id", out string ticketIdValue) &&
                int.TryParse(ticketIdValue, out var Id))
            {
                ticketId = Id;
            }

            
            var curUserId = GetUserId();
            var ticket = db.Tickets.ApplyRequestFilters(Request).FirstOrDefault(x => x.Id == ticketId);
            // A missing ticket and another user's ticket get the same message, so the response
            // does not reveal which case applied.
            if (ticket == null || ticket.CreatedBy != curUserId)
                return BadRequest($"Could not access ticket with ID { ticketId }");

            var curStatus = ticket.Status;

            // The current status is overwritten with Cancelled whatever it was, including
            // Completed.
            ticket.Status = RequestTypes.Cancelled.ToString();
            ticket.UpdatedBy = curUserId;
            ticket.UpdatedDate = DateTime.UtcNow;

            await db.SaveChangesAsync();

            // This runs after the save, so the cancelled status is already stored when the
            // notification task starts.
            SendTicketCancelledNotification(ticket.Id);       //notify helpdesk requests

            return StatusCode(HttpStatusCode.NoContent);
        }
        
        [HttpPost]
        [Route("api/myTickets")]
        [ResponseType(typeof(Ticket))]
        public async Task<IHttpActionResult> PostTicket(TicketDto ticketDto)
        {
            List<string> lookupNames = SystemInstanceKeys.HelpdeskKeys;
            // First throws when no SystemInstance row matches the helpdesk keys.
            var helpdeskMode =  db.SystemInstance.Where(x => lookupNames.Contains(x.Name)).Select(x => x.Value).First();
            
            // "Disable" rejects the post and "External" sends an email. Any other mode value
            // creates an internal ticket.
            if (helpdeskMode == "Disable")
                return BadRequest("Helpdesk is disabled, you may not post a helpdesk ticket.");

            if (helpdeskMode == "External")
            {
                SendExternalHelpdeskEmail(ticketDto);
            }
            else
            {
                await CreateInternalTicket(ticketDto);
            }
            // The response echoes the posted DTO rather than the saved Ticket entity.
            return Ok(ticketDto);
        }

        private async Task CreateInternalTicket(TicketDto ticketDto)
        {
            IDirectoryActions directoryActions = DirectoryServicesFactory.GetActions();
            var curUserId = directoryActions.GetCurrentUserId();

            //get all selected term Id's from every term set
            var termIds = ticketDto.TicketTerms.SelectMany(x => x.Terms);

            IQueryable<Term> termBaseQuery = db.Terms;

            // On a control node, terms are limited to the ticket's own source system, so Ids from
            // other source systems are ignored.
            if (NodeConfiguration.IsControl)
                termBaseQuery = termBaseQuery.Where(x => x.SourceSystemId == ticketDto.SourceSystemId);

            // Requested Ids that match no term are dropped without error, and only the terms found
            // are linked to the ticket.
            var terms = termBaseQuery.Where(x => termIds.Contains(x.Id)).ToList();
            Ticket ticket = new Ticket
            {
                Id = ticketDto.Id,
                Title = ticketDto.Title,
                CreatedDate = DateTime.UtcNow,
                UpdatedDate = DateTime.UtcNow,
                CreatedBy = curUserId,
                UpdatedBy = curUserId,
                Description = ticketDto.Description,
                Status = RequestTypes.NotStarted.ToString(),
                TicketTerms = terms,
                BIAssetId = ticketDto.BiAssetId,
                SourceSystemId = ticketDto.SourceSystemId
            };

            db.Tickets.Add(ticket);
            await db.SaveChangesAsync();

            // Usage is logged only after the ticket is saved, and only when the ticket names an
            // asset.
            await LogUsage(ticket);
        }

        private async Task LogUsage(Ticket ticket)
        {
            if (ticket.BIAssetId.HasValue)
            {
                await log.LogUsageAsync(ticket.BIAssetId.Value, Models.Enums.LogType.HelpCreate);
            }
        }

        private void SendExternalHelpdeskEmail(TicketDto ticketDto)
        {
            var emailDetails = new ExternalHelpdeskEmail()
            {
                Title = ticketDto.Title,
                BIAssetId = ticketDto.BiAssetId,
                Description = ticketDto.Description,
                CreatedDate = DateTime.UtcNow,
                CreatedBy = GetUserId(),
                Terms = ticketDto.TicketTerms,
                SourceSystemId = ticketDto.SourceSystemId
            };

            // A positive asset Id routes the email to the asset owner and the admin. A null or
            // non-positive Id notifies only the admin.
            if (emailDetails.BIAssetId != null && emailDetails.BIAssetId > 0)
            {
                //notify asset owner and admin of new asset ticket
                Task.Run(async () =>
                {
                    // The using block disposes the notification after sending completes, inside
                    // the background task.
                    using (ExternalHelpdeskAssetNotification n = new ExternalHelpdeskAssetNotification(emailDetails))
                    {
                        await n.SendNotificationsAsync();
                    }
                });
            }
            else
            {
                //Notify admin of new external helpdesk email
                Task.Run(async () =>
                {
                    using (ExternalHelpdeskNotification n = new ExternalHelpdeskNotification(emailDetails))
                    {
                        await n.SendNotificationsAsync();
                    }
                });
            }
        }

        private void SendTicketCancelledNotification(int ticketId)
        {
            Task.Run(async () =>
            {
                using (TicketStatusNotification n = new TicketStatusNotification(ticketId, cancelled: true))
                {
                    await n.SendNotificationsAsync();
                }
            });
        }
    }
}
