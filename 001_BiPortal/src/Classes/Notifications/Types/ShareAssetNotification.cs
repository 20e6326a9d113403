/*
 * Tells the recipients of an asset share, in-app and by email, that an asset has been shared with
 * them. GetSubscribersAsync resolves the comma-separated recipient ids through the directory
 * service. PopulateEmailAndNotificationDetailsAsync looks up the asset by the share's Id and fills
 * the link, the title and the "shareAsset" template.
 */
using BiPortal.Classes.Notifications.Helpers;
using BiPortal.Models.DTOs;
using BiPortal.Models.Entities;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace BiPortal.Classes.Notifications.Types
{
    class ShareAssetNotification : Notification
    {
        private readonly AssetShare _assetShare;

        internal ShareAssetNotification(AssetShare assetShare) : base(NotificationChannel.InAppAndEmail)
        {
            _assetShare = assetShare;
        }

        protected override async Task GetSubscribersAsync()
        {
            // Split does not trim, so "a,b" yields two clean ids but "a, b" leaves a leading space
            // on the second id.
            var recipients = _assetShare.Recipients.Split(',').ToList();

            var directoryActions = Classes.DirectoryServices.DirectoryServicesFactory.GetActions();

            var result = await directoryActions.GetObjectsByObjectIdsBackgroundTask(recipients);

            Subscribers.AddRange(result);
        }

        protected override async Task PopulateEmailAndNotificationDetailsAsync()
        {
            var asset = await _ctx.BIAssets.FirstOrDefaultAsync(x => x.Id == _assetShare.Id);

            // If the asset id is unknown, every notification and email field is left unset.
            if (asset == null)
                return;

            // For asset 42 the path is "asset-page?id=42", resolved against the asset's own source
            // system.
            var assetUrl = CreateAbsoluteUrl(asset.SourceSystemId, $"asset-page?id={asset.Id}");

            var template = await _ctx.MailTemplates.FirstOrDefaultAsync(x => x.Type == "shareAsset");

            NotificationLink = assetUrl;
            NotificationTitle = asset.Name + " has been shared with you";
            NotificationBody = "Click here to view this asset.";

            EmailSubject = template.Subject;
            EmailBody = template.Body.Replace("{{Asset Url}}", assetUrl);
            EmailBody = EmailBody.Replace("{{Asset Name}}", WebUtility.HtmlEncode(asset.Name));
            EmailBody = EmailBody.Replace("{{NodeUrl}}", GetAbsoluteUrl);
        }
    }
}
