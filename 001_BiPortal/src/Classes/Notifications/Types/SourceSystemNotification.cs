/*
 * Reports the outcome of a source system sync to app admins, in-app and by email. The constructor
 * captures the system, an optional error message and an optional list of newly imported assets,
 * and renders the asset names as HTML list items in advance. GetSubscribersAsync takes its
 * subscribers from the Admin app role. PopulateEmailAndNotificationDetailsAsync uses the error
 * text when the system's sync status is Error and the new-assets text when a list was given.
 */
using BiPortal.Classes.Notifications.Helpers;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace BiPortal.Classes.Notifications.Types
{
    class SourceSystemNotification : Notification
    {
        private readonly SourceSystem _sourceSystem;
        private readonly string _errorMessage;
        private readonly List<BIAsset> _newAssets;
        private readonly string _newAssetsString;

        internal SourceSystemNotification(SourceSystem sourceSystem, string errorMessage = "", List<BIAsset> newAssets = null) : base(NotificationChannel.InAppAndEmail)
        {
            _sourceSystem = sourceSystem;
            _errorMessage = errorMessage;
            _newAssets = newAssets;
            // Names are HTML-encoded here so the string can be inserted into the template as is;
            // an empty list gives "" and two assets give "<li>A</li><li>B</li>".
            _newAssetsString = _newAssets == null ? "" : _newAssets.Aggregate("", (previous, current) => previous + $"<li>{WebUtility.HtmlEncode(current.Name)}</li>");
        }

        protected override async Task GetSubscribersAsync()
        {
            var admins = await GetUserOrGroupListFromAppRoleAsync((int)Helpers.AppRole.Admin);

            Subscribers.AddRange(admins);
        }

        protected override async Task PopulateEmailAndNotificationDetailsAsync()
        {
            // The two checks are independent. If both hold, both methods run and the new-assets
            // text overwrites the error text, because they set the same fields.
            if (_sourceSystem.SyncStatusType == SyncStatus.Error)
                await ConfigureErrorDetails();

            if (_newAssets != null)
                await ConfigureNewAssetsAddedDetails();
        }

        private async Task ConfigureErrorDetails()
        {
            var emailTemplate = await  _ctx.MailTemplates.FirstOrDefaultAsync(x => x.Type == "sourceSystemErrorStatus");
            // This overload takes only a path with no source system id, unlike the link built for
            // new assets.
            var notiUrl = CreateAbsoluteUrl("settings/manage-source-systems");
            NotificationLink = notiUrl;
            NotificationBody = "Click here to view source system";
            NotificationTitle = "There was an error when syncing the source system '" + _sourceSystem.Name + "'.";
            // The subject is fixed text rather than the template's. The name is left unencoded in
            // the subject and title and is encoded only in the body.
            EmailSubject = "There was an error when syncing the source system '" + _sourceSystem.Name + "'.";
            EmailBody = emailTemplate.Body.Replace("{{Url}}", notiUrl);
            EmailBody = EmailBody.Replace("{{Source System Name}}", WebUtility.HtmlEncode(_sourceSystem.Name));
            EmailBody = EmailBody.Replace("{{Reason}}", WebUtility.HtmlEncode(_errorMessage));
            EmailBody = EmailBody.Replace("{{NodeUrl}}", GetAbsoluteUrl);
        }

        private async Task ConfigureNewAssetsAddedDetails()
        {
            var url = CreateAbsoluteUrl(_sourceSystem.Id, "settings/drafts");
            NotificationLink = url;
            NotificationBody = "Click here to view draft assets";
            // A count of 1 gives "There was a new asset imported…" and 3 gives "There were 3 new
            // assets imported…"; an empty list gives "were 0 new assets".
            NotificationTitle = $"There {(_newAssets.Count == 1 ? "was a" : $"were {_newAssets.Count}")} new asset{(_newAssets.Count == 1 ? "" : "s")} imported from the source system '{_sourceSystem.Name}'.";

            var emailTemplate = await _ctx.MailTemplates.FirstOrDefaultAsync(t => t.Type == "sourceSystemNewAssets");

            EmailSubject = $"New Asset{(_newAssets.Count == 1 ? "" : "s")} synced from '{_sourceSystem.Name}'.";
            var emailDes = $"There {(_newAssets.Count == 1 ? "was <b>a" : $"were <b>{_newAssets.Count}")} new asset{(_newAssets.Count == 1 ? "" : "s")}</b> imported into Landeto Publish from the source system <i>'{WebUtility.HtmlEncode(_sourceSystem.Name)}'</i>.";

            EmailBody = emailTemplate.Body.Replace("{{Url}}", url);
            EmailBody = EmailBody.Replace("{{Source System Name}}", WebUtility.HtmlEncode(_sourceSystem.Name));
            // emailDes is already HTML with the name encoded, so it is inserted without further
            // encoding.
            EmailBody = EmailBody.Replace("{{Description}}", emailDes);
            // Inserted as is because the constructor already encoded each name.
            EmailBody = EmailBody.Replace("{{New Assets}}", _newAssetsString);
            EmailBody = EmailBody.Replace("{{NodeUrl}}", GetAbsoluteUrl);
        }
    }
}
