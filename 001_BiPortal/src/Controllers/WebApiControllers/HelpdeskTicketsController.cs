/*
 * Serves the helpdesk ticket API for helpdesk operators and administrators. The list endpoints run
 * the request filters, eager-load notes and terms, sort newest-updated first, and map each ticket
 * to a TicketDto in memory. The update endpoint changes status and assignee and then logs usage
 * for the linked asset. It then starts status-change and assignment notifications in the
 * background, comparing against the values held before the save. Delete removes the ticket after
 * the same lookup rules as update.
 */
using BiPortal.Classes.DirectoryServices;
using BiPortal.Classes.Notifications.Types;
using BiPortal.Classes.Utils;
using BiPortal.Models.DTOs;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using BiPortal.Models.Extensions;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;

namespace BiPortal.Controllers.WebApiControllers
{
	[BipAuthorize(AllowedRoles = RoleTypes.HelpdeskOperator | RoleTypes.Administrator)]
	public class HelpdeskTicketsController : BaseController
	{
		#region GetReqquests

		[HttpGet]
		[Route("api/helpdeskTickets")]
		public IHttpActionResult GetTickets()
		{

			// No status filter here, so tickets whose status is in neither the open nor the closed
			// set still appear. ToList runs the query first, so TicketDto construction happens in
			// memory rather than in SQL.
			var dto = db.Tickets
						.ApplyRequestFilters(Request)
						.Include(x => x.Notes)
						.Include(x => x.TicketTerms)
						.OrderByDescending(x => x.UpdatedDate)
						.ToList()
						.Select(x => new TicketDto(x))
						;

			return Ok(dto);
		}


		[HttpGet]
		[Route("api/helpdeskTickets/open")]
		public IHttpActionResult GetOpenTickets()
		{
			var dto = db.Tickets
						.ApplyRequestFilters(Request)
						.Include(x => x.Notes)
						.Include(x => x.TicketTerms)
						.Where(t => t.Status == RequestTypes.AwaitingFeedback.ToString() ||
									t.Status == RequestTypes.InProgress.ToString() ||
							      	t.Status == RequestTypes.NotStarted.ToString()
							  )
						.OrderByDescending(x => x.UpdatedDate)
						.ToList()
						.Select(x => new TicketDto(x))
						;

			return Ok(dto);
		}

		[HttpGet]
		[Route("api/helpdeskTickets/closed")]
		public IHttpActionResult GetClosedTickets()
		{
			var dto = db.Tickets
						.ApplyRequestFilters(Request)
						.Include(x => x.Notes)
						.Include(x => x.TicketTerms)
						.Where(t => t.Status == RequestTypes.Cancelled.ToString() ||
									t.Status == RequestTypes.Completed.ToString()
							  )
						.OrderByDescending(x => x.UpdatedDate)
						.ToList()
						.Select(x => new TicketDto(x))
						;

			return Ok(dto);
		}



		[ResponseType(typeof(Ticket))]
		[HttpGet]
		[Route("api/helpdeskTickets/{id}")]
		public async Task<IHttpActionResult> GetTicket(int id)
		{
			// Unlike the list endpoints, this lookup skips ApplyRequestFilters and returns the
			// entity itself rather than a TicketDto.
			var dto = await db.Tickets
						.Include(x => x.Notes)
						.Include(x => x.TicketTerms)
						.FirstOrDefaultAsync(x => x.Id == id);
			
			if (dto == null)
			{
				return NotFound();
			}

			return Ok(dto);
		}


		[HttpGet]
		[Route("api/helpdeskTickets/me")]
		public IHttpActionResult GetAssignedToMe()
		{
			IDirectoryActions actions = DirectoryServicesFactory.GetActions();
			// Only tickets whose AssignedTo equals this id are returned, still subject to the
			// request filters.
			Guid curUserId = actions.GetCurrentUserId(); ;
			
			var dto = db.Tickets
						.ApplyRequestFilters(Request)
						.Include(x => x.TicketTerms)
						.Include(x => x.Notes)
						.Where(t => t.AssignedTo == curUserId)
						.OrderByDescending(x => x.UpdatedDate)
						.ToList()
						.Select(x => new TicketDto(x))
						;

			return Ok(dto);
		}

		#endregion GetReqquests


		#region PutRequests

		[ResponseType(typeof(void))]
		[HttpPut]
		[Route("api/helpdeskTickets/{id}")]
		public async Task<IHttpActionResult> PutTicket(TicketDto ticketDto)
		{
			if (!ModelState.IsValid)
			{
				return BadRequest(ModelState);
			}

			// The ticket is found by the Id in the body; the {id} route value is not bound to any
			// parameter.
			var ticketBaseQuery = db.Tickets as IQueryable<Ticket>;
			// On a control node the lookup must also match SourceSystemId, so an Id with the wrong
			// source system gives the 400 below.
			if (NodeConfiguration.IsControl) ticketBaseQuery = ticketBaseQuery.Where(x => x.SourceSystemId == ticketDto.SourceSystemId);

			Ticket ticket = await ticketBaseQuery.FirstOrDefaultAsync(x => x.Id == ticketDto.Id);

			if (ticket == null) return BadRequest($"Could not find ticket with ID {ticketDto.Id}");

			//Boring, but just to ensure that current values are remembered
			var curUserId = GetUserId();
			// These are captured before the overwrite because SendNotification compares them with
			// the new values to decide which notifications to send.
			string previousStatus = ticket.Status;
			Guid previousAssignedTo = ticket.AssignedTo;

			ticket.UpdatedBy = curUserId;
			// Only Status, AssignedTo and the audit fields are taken from the request; any other
			// DTO fields are ignored.
			ticket.Status = ticketDto.Status;
			ticket.AssignedTo = ticketDto.AssignedTo;
			ticket.UpdatedDate = DateTime.UtcNow;

			// Save runs before usage logging and notifications, so those only happen once the
			// change is stored.
			await db.SaveChangesAsync();
			await LogTicketUsage(ticket);
			SendNotification(previousStatus, previousAssignedTo, ticket);
			return StatusCode(System.Net.HttpStatusCode.OK);
		}



		#endregion PutRequests


		#region DeleteRequests

		[ResponseType(typeof(void))]
		[HttpDelete]
		[Route("api/helpdeskTickets")]
		public async Task<IHttpActionResult> DeleteTicket([FromBody] TicketDto ticketDto)
		{
			if (!ModelState.IsValid)
			{
				return BadRequest(ModelState);
			}

			var ticketBaseQuery = db.Tickets as IQueryable<Ticket>;
			// Same control-node rule as PutTicket: Id and SourceSystemId must both match.
			if (NodeConfiguration.IsControl) ticketBaseQuery = ticketBaseQuery.Where(x => x.SourceSystemId == ticketDto.SourceSystemId);

			Ticket ticket = await ticketBaseQuery.FirstOrDefaultAsync(x => x.Id == ticketDto.Id);

			if (ticket == null) return BadRequest($"Could not find ticket with ID {ticketDto.Id}");

			db.Tickets.Remove(ticket);
			await db.SaveChangesAsync();

			return Ok();
		}
		#endregion DeleteRequests

		#region Helpers
		/// <summary>
		/// Logs only when the ticket has a BIAssetId and that asset row still exists, and it logs
		/// HelpCancel on every such update.
		/// </summary>
		private async Task LogTicketUsage(Ticket ticket)
		{
			if (!ticket.BIAssetId.HasValue) return;

			var asset = db.BIAssets.Where(x => x.Id == ticket.BIAssetId.Value).ToList();

			if (asset.Count() <= 0) return;
			await log.LogUsageAsync(ticket.BIAssetId.Value, LogType.HelpCancel);
			return;
		}

		private void SendNotification(string previousStatus, Guid previousAssignedTo, Ticket ticket)
		{
			// Both checks are independent, so changing status and assignee together sends both
			// notifications.
			if (previousStatus != ticket.Status) SendStatusChangedNotification(ticket.Id);
			if (previousAssignedTo != ticket.AssignedTo) SendAssignedNotification(ticket.Id);
			return;
		}

		private void SendAssignedNotification(int ticketId)
		{
			// Runs on the thread pool without being awaited, so the PUT returns before sending
			// finishes; the using block disposes the notification after sending.
			Task.Run(async () =>
			{
				using (var n = new TicketAssignedNotification(ticketId))
				{
					await n.SendNotificationsAsync();
				}
			});
		}

		private void SendStatusChangedNotification(int ticketId)
		{
			Task.Run(async () =>
			{
				using (var n = new TicketStatusNotification(ticketId, false))
				{
					await n.SendNotificationsAsync();
				}
			});
		}
		#endregion
	}
}
