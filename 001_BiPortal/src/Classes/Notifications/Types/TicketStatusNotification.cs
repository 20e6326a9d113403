using BiPortal.Classes.DirectoryServices;
using BiPortal.Classes.Notifications.Helpers;
using BiPortal.Models.Entities;
using System.Data.Entity;
using System.Threading.Tasks;

namespace BiPortal.Classes.Notifications.Types
{
    /// <summary>
    /// One notice with two audiences: a cancelled ticket goes to its assignee, any other status
    /// change goes to its creator.
    /// </summary>
    class TicketStatusNotification : Notification
    {
        private readonly int _ticketId = 0;
        private readonly bool _cancelled = false;

        internal TicketStatusNotification(int ticketId, bool cancelled) : base(NotificationChannel.InAppAndEmail)
        {
            _ticketId = ticketId;
            _cancelled = cancelled;
        }

        protected override async Task GetSubscribersAsync()
        {
            // Get the ticket.
            Ticket ticket = await _ctx.Tickets.FirstOrDefaultAsync(x => x.Id == _ticketId);
            if (ticket == null)
            {
                return;
            }

            // Must match the branch in PopulateEmailAndNotificationDetailsAsync, or the wrong
            // person gets the wrong link and wording.
            string userToLookup = _cancelled ? ticket.AssignedTo.ToString() : ticket.CreatedBy.ToString();

            // Get the directory actions
            IDirectoryActions directoryActions = DirectoryServicesFactory.GetActions();

            // Get the subscriber.
            var result = await directoryActions.GetObjectsByObjectIdsBackgroundTask(new System.Collections.Generic.List<string>() { userToLookup });

            // Set the subscribers.
            Subscribers.AddRange(result);
        }

        protected override async Task PopulateEmailAndNotificationDetailsAsync()
        {
            // Get the ticket.
            Ticket ticket = await _ctx.Tickets.FirstOrDefaultAsync(x => x.Id == _ticketId);
            if (ticket == null)
            {
                return;
            }

            // The same flag picks the template, link and wording, keeping them in step with the
            // subscriber chosen above.
            if (_cancelled)
            {
                await ConfigureCancelledDetails(ticket);
            }
            else
            {
                await ConfigureStatusChangeDetails(ticket);
            }
        }

        /// <summary>
        /// Configures the details for the operator since the ticket is assigned to them.
        /// </summary>
        private async Task ConfigureCancelledDetails(Ticket ticket)
        {
            // Get the email template.
            var template = await _ctx.MailTemplates.FirstOrDefaultAsync(x => x.Type == "ticketCancelled");

            // Get the link with source system id so emails can notify operators across instances.
            string ticketUrl = CreateAbsoluteUrl(ticket.SourceSystemId, $"settings/helpdesk?id={ticket.Id}");

            // Set the main notification properties.
            this.NotificationLink = ticketUrl;
            this.NotificationTitle = $"A user has cancelled a ticket assigned to you.";
            this.NotificationBody = "Click here to view this ticket.";

            // Set the email details.
            this.EmailSubject = "A user has cancelled a ticket assigned to you.";
            // Throws if the "ticketCancelled" template is missing.
            this.EmailBody = template.Body.Replace("{{Url}}", ticketUrl);
            this.EmailBody = this.EmailBody.Replace("{{Title}}", System.Net.WebUtility.HtmlEncode(ticket.Title));

            // Create the node url.
            this.EmailBody = this.EmailBody.Replace("{{NodeUrl}}", GetAbsoluteUrl);
        }

        /// <summary>
        /// Configures the details for the user since they created the ticket.
        /// </summary>
        private async Task ConfigureStatusChangeDetails(Ticket ticket)
        {
            // Get the email template.
            var template = await _ctx.MailTemplates.FirstOrDefaultAsync(x => x.Type == "ticketStatus");

            // Get the link with source system id so emails can notify users across instances.
            string ticketUrl = CreateAbsoluteUrl(ticket.SourceSystemId, $"my-tickets?id={ticket.Id}");

            // Set the main notification properties.
            this.NotificationLink = ticketUrl;
            this.NotificationTitle = $"The status of your helpdesk ticket has changed.";
            this.NotificationBody = "Click here to view this ticket.";

            // Set the email details.
            this.EmailSubject = template.Subject;
            // Throws if the "ticketStatus" template is missing; the title is HTML-encoded.
            this.EmailBody = template.Body.Replace("{{Url}}", ticketUrl);
            this.EmailBody = this.EmailBody.Replace("{{Title}}", System.Net.WebUtility.HtmlEncode(ticket.Title));

            // Create the node url.
            this.EmailBody = this.EmailBody.Replace("{{NodeUrl}}", GetAbsoluteUrl);
        }
    }
}
