using BiPortal.Classes.DirectoryServices;
using BiPortal.Classes.Notifications.Helpers;
using BiPortal.Models.Entities;
using System.Data.Entity;
using System.Threading.Tasks;

namespace BiPortal.Classes.Notifications.Types
{
    /// <summary>
    /// Tells the operator that a helpdesk ticket has been assigned to them.
    /// </summary>
    class TicketAssignedNotification : Notification
    {
        private readonly int _ticketId = 0;

        internal TicketAssignedNotification(int ticketId) : base(NotificationChannel.InAppAndEmail)
        {
            _ticketId = ticketId;
        }

        /// <summary>
        /// A missing ticket leaves no subscribers.
        /// </summary>
        protected override async Task GetSubscribersAsync()
        {
            // Get the ticket.
            Ticket ticket = await _ctx.Tickets.FirstOrDefaultAsync(x => x.Id == _ticketId);
            if (ticket == null)
            {
                return;
            }

            // Get the directory actions
            IDirectoryActions directoryActions = DirectoryServicesFactory.GetActions();

            // Get the subscriber.
            var result = await directoryActions.GetObjectsByObjectIdsBackgroundTask(new System.Collections.Generic.List<string>() { ticket.AssignedTo.ToString() });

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

            // Get the email template.
            var template = await _ctx.MailTemplates.FirstOrDefaultAsync(x => x.Type == "ticketAssigned");

            // Get the link with source system id so emails can notify operators across instances.
            string ticketUrl = CreateAbsoluteUrl(ticket.SourceSystemId, $"settings/helpdesk?id={ticket.Id}");

            // Set the main notification properties.
            this.NotificationLink = ticketUrl;
            this.NotificationTitle = $"A helpdesk ticket has been assigned to you.";
            this.NotificationBody = "Click here to view this ticket.";

            // Set the email details.
            this.EmailSubject = template.Subject;
            // Throws if the "ticketAssigned" template is missing; the title is HTML-encoded.
            this.EmailBody = template.Body.Replace("{{Url}}", ticketUrl);
            this.EmailBody = this.EmailBody.Replace("{{Title}}", System.Net.WebUtility.HtmlEncode(ticket.Title));

            // Create the node url.
            this.EmailBody = this.EmailBody.Replace("{{NodeUrl}}", GetAbsoluteUrl);
        }
    }
}
