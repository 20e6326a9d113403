using BiPortal.Models.Entities;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Data.Entity;
using BiPortal.Classes.Notifications.Helpers;

namespace BiPortal.Classes.Notifications.Types
{
    /// <summary>
    /// Notice for admins and tag managers listing new and unpublished tags from one source system,
    /// sent in the app and by email.
    /// </summary>
    internal class TagNotification : Notification
    {
        /// <summary>
        /// Reads the static style field; this works because static initializers run before any
        /// instance field initializer.
        /// </summary>
        private readonly string emptyListString = $"<tr style=\"{style}\"><td><i>There are no tags.</i></td></tr>";

        private readonly int _sourceSystemId;
        private readonly int _totalTags;
        private readonly List<Tag> _newTags;
        private readonly List<Tag> _unpublishedTags;

        internal TagNotification(List<Tag> newTags, List<Tag> unpublishedTags, int sourceSystemId) : base(NotificationChannel.InAppAndEmail)
        {
            _sourceSystemId = sourceSystemId;
            _newTags = newTags;
            _unpublishedTags = unpublishedTags;
            // Both lists must be non-null; the count drives singular or plural wording everywhere
            // below.
            _totalTags = newTags.Count + unpublishedTags.Count;
        }

        protected override async Task GetSubscribersAsync()
        {
            // Start with users in the admin role.
            var admins = await GetUserOrGroupListFromAppRoleAsync((int)Helpers.AppRole.Admin);

            // Next, get the users in the tag manager role.
            var tagManagers = await GetUserOrGroupListFromAppRoleAsync((int)Helpers.AppRole.TagManager);

            // Merge the two lists together and keep distinct records only.
            var mergedSubs = admins.Concat(tagManagers).GroupBy(uOG => uOG.ObjectId).Select(group => group.First()).ToList();

            // Set the subscribers.
            Subscribers.AddRange(mergedSubs);
        }

        protected override async Task PopulateEmailAndNotificationDetailsAsync()
        {
            await ConfigureDetails();
        }

        private async Task ConfigureDetails()
        {
            // Configure the url.
            var url = CreateAbsoluteUrl(_sourceSystemId, "tags");

            // Configure the link text.
            string linkLabel = _totalTags == 1 ? "Click here to view the tag" : "Click here to view the tags";

            // Set the properties.
            this.NotificationLink = url;
            this.NotificationBody = linkLabel;
            // With one tag this reads "There is a tag waiting for review."; with 3 it reads "There
            // are 3 tags waiting for review."
            this.NotificationTitle = $"There {(_totalTags == 1 ? "is a" : $"are {_totalTags}")} tag{(_totalTags == 1 ? "" : "s")} waiting for review.";

            // Create the strings that will replace the tokens.
            string emailTitle = "Tag Review Summary";
            // Same wording as the title, but the bold tag opens before the count, so 3 gives "are
            // <b>3 tags</b>".
            string emailDescription = $"There {(_totalTags == 1 ? "is <b>a" : $"are <b>{_totalTags}")} tag{(_totalTags == 1 ? "" : "s")}</b> waiting for review.";

            // Get the email template.
            var emailTemplate = await _ctx.MailTemplates.FirstOrDefaultAsync(t => t.Type == "tagReviewSummary");
            this.EmailSubject = emailTitle;
            // Throws if no "tagReviewSummary" template row exists, since FirstOrDefaultAsync then
            // returns null.
            this.EmailBody = emailTemplate.Body.Replace("{{Url}}", url);
            this.EmailBody = this.EmailBody.Replace("{{Description}}", emailDescription);
            this.EmailBody = this.EmailBody.Replace("{{Title}}", emailTitle);

            // Create the new tags table.
            string newTagHtml = ToTagsString(_newTags);
            // Tag values are HTML-encoded in ToTagsString, so tag text cannot add markup to the
            // email.
            this.EmailBody = this.EmailBody.Replace("{{New Tags}}", newTagHtml);
            this.EmailBody = this.EmailBody.Replace("{{Total New Tags}}", _newTags.Count.ToString());

            // Create the unpublished tags table.
            string unpublishedTagString = ToTagsString(_unpublishedTags);
            this.EmailBody = this.EmailBody.Replace("{{Unpublished Tags}}", unpublishedTagString);
            this.EmailBody = this.EmailBody.Replace("{{Total Unpublished Tags}}", _unpublishedTags.Count.ToString());

            // Create the node url.
            this.EmailBody = this.EmailBody.Replace("{{NodeUrl}}", GetAbsoluteUrl);
        }

        /// <summary>
        /// Takes a tag list and outputs it as a list of table tr/td tags.
        /// </summary>
        private string ToTagsString(List<Tag> tags) => tags.Count > 0
            ? tags.Aggregate("", (previous, current) => $"{previous}<tr style=\"{style}\"><td>{System.Net.WebUtility.HtmlEncode(current.Value)}</td></tr>")
            : emptyListString;

        /// <summary>
        /// Shared inline style for every table row, because email clients often ignore stylesheets.
        /// </summary>
        private static readonly string style = $"color: #2f323b; font-family: 'Trebuchet MS', 'Lucida Sans Unicode', 'Lucida Grande', 'Lucida Sans', Arial, sans-serif; font-size: 100%; padding-left:4%;";
    }
}
