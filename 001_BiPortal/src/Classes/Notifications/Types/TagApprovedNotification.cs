/*
 * Tells the creator of a tag, in-app and by email, that the tag has been published.
 * GetSubscribersAsync adds the creator only when the tag records one.
 * PopulateEmailAndNotificationDetailsAsync fills the title, the body and the "tagPublished"
 * template.
 */
using BiPortal.Classes.Notifications.Helpers;
using BiPortal.Models.Entities;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace BiPortal.Classes.Notifications.Types
{
    class TagApprovedNotification : Notification
    {
        private readonly Tag tag;

        public TagApprovedNotification(Tag tag)
            : base(NotificationChannel.InAppAndEmail)
        {
            this.tag = tag;
        }

        protected override async Task GetSubscribersAsync()
        {
            // A tag with no CreatedBy value gets no subscribers.
            if (tag.CreatedBy.HasValue)
            {
                var userId = tag.CreatedBy.Value;
                var relatedUser = await GetUserOrGroupAsync(userId);
                Subscribers.Add(relatedUser);
            }
        }

        protected override async Task PopulateEmailAndNotificationDetailsAsync()
        {
            string title = "Your tag '" + tag.Value + "' has been published";
            NotificationTitle = title;
            // No link is set for this notice; the in-app entry carries only a title and body.
            NotificationLink = null;
            NotificationBody = "This tag will now be visible in to all users and usable as a slicer in asset boards.";
            var emailTemplate = await _ctx
                .MailTemplates
                .FirstOrDefaultAsync(t => t.Type == "tagPublished");

            EmailSubject = title;
            // The title is HTML-encoded for the email body but used unencoded in the subject and
            // the in-app title.
            EmailBody = emailTemplate.Body
                .Replace("{{Title}}", WebUtility.HtmlEncode(title))
                .Replace("{{Description}}", "This tag will now be visible as a slicer and will appear as an option when applying tags to other assets.");
            EmailBody = EmailBody.Replace("{{NodeUrl}}", GetAbsoluteUrl);
        }
    }
}
