using BiPortal.Classes.DirectoryServices;
using BiPortal.Classes.Notifications.Helpers;
using BiPortal.Models.Entities;
using System.Data.Entity;
using System.Threading.Tasks;

namespace BiPortal.Classes.Notifications.Types
{
    /// <summary>
    /// Tells the operator a ticket is assigned to that notes were added to it.
    /// </summary>
    class OperatorTicketNotesNotification : Notification
    {
        private readonly int _ticketNoteId = 0;

        internal OperatorTicketNotesNotification(int ticketNoteId) : base(NotificationChannel.InAppAndEmail)
        {
            _ticketNoteId = ticketNoteId;
        }

        /// <summary>
        /// The subscriber is the ticket's assignee, not its creator as in the user notes notice.
        /// </summary>
        protected override async Task GetSubscribersAsync()
        {
            // Get the ticket note.
            TicketNote ticketNote = await _ctx.TicketNotes.Include(x => x.Ticket).FirstOrDefaultAsync(x => x.Id == _ticketNoteId);
            if (ticketNote == null)
            {
                return;
            }

            // Get the directory actions
            IDirectoryActions directoryActions = DirectoryServicesFactory.GetActions();

            // Get the subscriber.
            var result = await directoryActions.GetObjectsByObjectIdsBackgroundTask(new System.Collections.Generic.List<string>() { ticketNote.Ticket.AssignedTo.ToString() });

            // Set the subscribers.
            Subscribers.AddRange(result);
        }

        /// <summary>
        /// A missing note returns early and leaves every detail unset.
        /// </summary>
        protected override async Task PopulateEmailAndNotificationDetailsAsync()
        {
            // Get the ticket note.
            TicketNote ticketNote = await _ctx.TicketNotes.Include(x => x.Ticket).FirstOrDefaultAsync(x => x.Id == _ticketNoteId);
            if (ticketNote == null)
            {
                return;
            }

            // Get the email template.
            var template = await _ctx.MailTemplates.FirstOrDefaultAsync(x => x.Type == "operatorTicketNotes");

            // Get the link with source system id so emails can notify operators across instances.
            string ticketUrl = CreateAbsoluteUrl(ticketNote.SourceSystemId, $"settings/helpdesk?id={ticketNote.Ticket.Id}");

            // Set the main notification properties.
            this.NotificationLink = ticketUrl;
            this.NotificationTitle = $"Notes have been added to a ticket assigned to you.";
            this.NotificationBody = "Click here to view this ticket.";

            // Set the email details.
            this.EmailSubject = template.Subject;
            // Throws if the "operatorTicketNotes" template is missing; the title is HTML-encoded.
            this.EmailBody = template.Body.Replace("{{Url}}", ticketUrl);
            this.EmailBody = this.EmailBody.Replace("{{Title}}", System.Net.WebUtility.HtmlEncode(ticketNote.Ticket.Title));

            // Create the node url.
            this.EmailBody = this.EmailBody.Replace("{{NodeUrl}}", GetAbsoluteUrl);
        }
    }
}
