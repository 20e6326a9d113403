/*
 * Sends an email-only helpdesk message, not tied to any asset, to the recipients listed in the
 * "externalHelpdesk" template. GetSubscribersAsync parses the template's Recipient column as a
 * JSON string array and turns each address into a recipient without a directory lookup.
 * PopulateEmailAndNotificationDetailsAsync resolves the requester through the directory and fills
 * the template body with the request's fields and tag names. Only the email subject and body are
 * set.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using BiPortal.Classes.DirectoryServices;
using BiPortal.Classes.Notifications.Helpers;
using BiPortal.Models.DTOs;

namespace BiPortal.Classes.Notifications.Types
{
    class ExternalHelpdeskNotification : Notification
    {
        private readonly ExternalHelpdeskEmail _emailDetails;

        internal ExternalHelpdeskNotification(ExternalHelpdeskEmail emailDetails) : base(NotificationChannel.Email)
        {
            _emailDetails = emailDetails;
        }

        protected override async Task GetSubscribersAsync()
        {
            // FirstAsync throws if no template of this type exists, so recipient collection cannot
            // proceed without one.
            var template =
                await _ctx.MailTemplates.FirstAsync(x => x.Type == "externalHelpdesk");
            var recipients = JsonConvert.DeserializeObject<List<string>>(template.Recipient);

            // Each address gets a new random ObjectId and serves as its own name, mail and UPN.
            var emailRecipients = recipients.Select(x => new UserOrGroup
            {
                ObjectId = Guid.NewGuid(),
                DisplayName = x,
                Mail = x,
                Upn = x
            });
            
            Subscribers.AddRange(emailRecipients);
        }

        protected override async Task PopulateEmailAndNotificationDetailsAsync()
        {
            var template =
                await _ctx.MailTemplates.FirstOrDefaultAsync(x => x.Type == "externalHelpdesk");

            var directoryActions = DirectoryServices.DirectoryServicesFactory.GetActions();
            var result = await directoryActions.GetObjectsByObjectIdsBackgroundTask(
                new List<string> { _emailDetails.CreatedBy.ToString() });
            // The creator's id must resolve to at least one directory object, or First throws.
            var createdBy = result.First();

            EmailSubject = template.Subject;
            EmailBody = template.Body;

            // The request holds groups of term ids; they are flattened into one id list for the
            // Contains query.
            var termsIds = _emailDetails.Terms.SelectMany(x => x.Terms);
            var terms = await _ctx.Terms.Where(x => termsIds.Contains(x.Id)).ToListAsync();
            
            EmailBody = EmailBody.Replace("{{Created By}}", WebUtility.HtmlEncode(createdBy.DisplayName));
            EmailBody = EmailBody.Replace("{{Raised On}}", _emailDetails.CreatedDate.ToString());
            EmailBody = EmailBody.Replace("{{Title}}", WebUtility.HtmlEncode(_emailDetails.Title));
            EmailBody = EmailBody.Replace("{{Description}}", WebUtility.HtmlEncode(_emailDetails.Description));
            // Only the tags chosen in the request are listed; their names are joined with commas
            // before HTML-encoding.
            EmailBody = EmailBody.Replace("{{Tags}}", WebUtility.HtmlEncode(String.Join(", ", terms.Select(x => x.DisplayName))));
            EmailBody = EmailBody.Replace("{{NodeUrl}}", GetAbsoluteUrl);
        }
    }
}
