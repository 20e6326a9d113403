using BiPortal.Classes.DirectoryServices;
using BiPortal.Classes.Notifications.Helpers;
using BiPortal.Models.Entities;
using System.Data.Entity;
using System.Threading.Tasks;

namespace BiPortal.Classes.Notifications.Types
{
    /// <summary>
    /// Tells the ticket creator that notes were added to their ticket.
    /// </summary>
    class UserTicketNotesNotification : Notification
    {
        private readonly int _ticketNoteId = 0;

        internal UserTicketNotesNotification(int ticketNoteId) : base(NotificationChannel.InAppAndEmail)
        {
            _ticketNoteId = ticketNoteId;
        }

        /// <summary>
        /// The ticket is loaded with the note so its creator can be looked up; a missing note
        /// leaves the subscriber list empty.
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
            var result = await directoryActions.GetObjectsByObjectIdsBackgroundTask(new System.Collections.Generic.List<string>() { ticketNote.Ticket.CreatedBy.ToString() });

            // Set the subscribers.
            Subscribers.AddRange(result);
        }

        /// <summary>
        /// The note is loaded again here rather than reused from GetSubscribersAsync, so each step
        /// stands alone.
        /// </summary>
        protected override async Task PopulateEmailAndNotificationDetailsAsync()
        {
            // Get the ticket note.
            TicketNote ticketNote = await _ctx.TicketNotes.Include(x => x.Ticket).FirstOrDefaultAsync(x => x.Id == _ticketNoteId);
            if (ticketNote == null)
            {
                // A missing note leaves every notification and email property unset.
                return;
            }

            // Get the email template.
            var template = await _ctx.MailTemplates.FirstOrDefaultAsync(x => x.Type == "userTicketNotes");

            // Get the link with source system id so emails can notify users across instances.
            string ticketUrl = CreateAbsoluteUrl(ticketNote.SourceSystemId, $"my-tickets?id={ticketNote.Ticket.Id}");

            // Set the main notification properties.
            this.NotificationLink = ticketUrl;
            this.NotificationTitle = $"Notes have been added to your helpdesk ticket.";
            this.NotificationBody = "Click here to view this ticket.";

            // Set the email details.
            this.EmailSubject = template.Subject;
            // Throws if the "userTicketNotes" template is missing; the ticket title is
            // HTML-encoded before it goes into the body.
            this.EmailBody = template.Body.Replace("{{Url}}", ticketUrl);
            this.EmailBody = this.EmailBody.Replace("{{Title}}", System.Net.WebUtility.HtmlEncode(ticketNote.Ticket.Title));

            // Create the node url.
            this.EmailBody = this.EmailBody.Replace("{{NodeUrl}}", GetAbsoluteUrl);
        }
    }
}
