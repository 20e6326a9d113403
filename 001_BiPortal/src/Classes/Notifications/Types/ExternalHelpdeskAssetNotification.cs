/*
 * Sends an email-only helpdesk message about a specific asset to a fixed list of recipients.
 * GetSubscribersAsync reads that list as a JSON array of addresses from the Recipient column of
 * the "externalHelpdeskAsset" template, without consulting the directory.
 * PopulateEmailAndNotificationDetailsAsync fills the same template's body with the requester's
 * display name, the request fields, a link to the asset and a merged list of tags. No in-app
 * title, body or link is set.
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
    class ExternalHelpdeskAssetNotification : Notification
    {
        private readonly ExternalHelpdeskEmail _emailDetails;

        internal ExternalHelpdeskAssetNotification(ExternalHelpdeskEmail emailDetails) : base(NotificationChannel.Email)
        {
            _emailDetails = emailDetails;
        }

        protected override async Task GetSubscribersAsync()
        {
            // FirstAsync throws if no template of this type exists, so recipient collection cannot
            // proceed without one.
            var template =
                await _ctx.MailTemplates.FirstAsync(x => x.Type == "externalHelpdeskAsset");
            var recipients = JsonConvert.DeserializeObject<List<string>>(template.Recipient);

            // Each address is wrapped in a UserOrGroup with a new random ObjectId and the address
            // as name, mail and UPN, so these recipients have no directory identity.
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
                await _ctx.MailTemplates.FirstOrDefaultAsync(x => x.Type == "externalHelpdeskAsset");
            // SourceSystemId and BIAssetId must both have values; reading Value on an empty
            // nullable throws InvalidOperationException.
            var assetUrl = CreateAbsoluteUrl(_emailDetails.SourceSystemId.Value, $"Assets?id={_emailDetails.BIAssetId.Value}&mode=2");

            var directoryActions = DirectoryServices.DirectoryServicesFactory.GetActions();
            var result = await directoryActions.GetObjectsByObjectIdsBackgroundTask(
                new List<string> {_emailDetails.CreatedBy.ToString()});
            // First requires the directory lookup to return at least one object for the creator's
            // id.
            var createdBy = result.First();

            var asset = await _ctx.BIAssets.Include(x => x.BIAssetTerms).FirstAsync(x => x.Id == _emailDetails.BIAssetId.Value);

            EmailSubject = template.Subject;
            EmailBody = template.Body;

            // The request holds groups of term ids; they are flattened into one id list for the
            // Contains query.
            var termsIds = _emailDetails.Terms.SelectMany(x => x.Terms);
            var terms = await _ctx.Terms.Where(x => termsIds.Contains(x.Id)).Select(x => x.DisplayName).ToListAsync();
            var biAssetTerms = asset.BIAssetTerms.Select(x => x.DisplayName).ToList();

            EmailBody = EmailBody.Replace("{{Created By}}", WebUtility.HtmlEncode(createdBy.DisplayName));
            EmailBody = EmailBody.Replace("{{Raised On}}", _emailDetails.CreatedDate.ToString());
            EmailBody = EmailBody.Replace("{{Title}}", WebUtility.HtmlEncode(_emailDetails.Title));
            EmailBody = EmailBody.Replace("{{Description}}", WebUtility.HtmlEncode(_emailDetails.Description));
            // Union removes repeats and keeps first-seen order: request terms [Sales, Q1] with
            // asset terms [Q1, EMEA] give "Sales, Q1, EMEA". The joined string is then
            // HTML-encoded as a whole.
            EmailBody = EmailBody.Replace("{{Tags}}", WebUtility.HtmlEncode(String.Join(", ", terms.Union(biAssetTerms))));
            EmailBody = EmailBody.Replace("{{Asset Url}}", assetUrl);
            EmailBody = EmailBody.Replace("{{Asset Name}}", WebUtility.HtmlEncode(asset.Name));
            EmailBody = EmailBody.Replace("{{NodeUrl}}", GetAbsoluteUrl);
        }
    }
}
