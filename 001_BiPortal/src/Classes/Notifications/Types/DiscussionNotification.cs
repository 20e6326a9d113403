/*
 * Notifies a discussion thread's subscribers, except the author of the new reply, in-app and by
 * email. GetSubscribersAsync loads the thread with its subscriber rows, drops the author and
 * resolves the remaining ids through the directory service.
 * PopulateEmailAndNotificationDetailsAsync loads the thread again, this time with its asset, to
 * build a deep link and fill the "discussion" template.
 */
using BiPortal.Classes.Notifications.Helpers;
using BiPortal.Models.Entities;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace BiPortal.Classes.Notifications.Types
{
    class DiscussionNotification : Notification
    {
        internal DiscussionNotification(int threadId, System.Guid authorId) : base(NotificationChannel.InAppAndEmail)
        {
            ThreadId = threadId;
            // Stored as a string so it can be compared directly with the string form of each
            // subscriber id.
            AuthorId = authorId.ToString();
        }

        private int ThreadId { get; set; }

        private string AuthorId { get; set; }

        protected override async Task GetSubscribersAsync()
        {
            var thread = await _ctx.Threads.Include(x => x.Subscribers).FirstAsync(x => x.Id == ThreadId);
            // FirstAsync above throws if no thread has this id. The author is excluded by string
            // comparison, so both sides must use the same text format.
            var subscriberIds = thread.Subscribers.Select(x => x.Subscriber.ToString()).Where(x => x != AuthorId).ToList();

            var directoryActions = Classes.DirectoryServices.DirectoryServicesFactory.GetActions();

            var result = await directoryActions.GetObjectsByObjectIdsBackgroundTask(subscriberIds);

            Subscribers.AddRange(result);
        }

        protected override async Task PopulateEmailAndNotificationDetailsAsync()
        {
            var thread = await _ctx.Threads.Include(x => x.BIAsset).FirstAsync(x => x.Id == ThreadId);
            
            var template = await _ctx.MailTemplates.FirstOrDefaultAsync(x => x.Type == "discussion");

            // Published assets are linked under assets and drafts under settings/drafts; e.g.
            // thread 7 on published asset 42 gives
            // "assets?id=42&mode=3&thread=7&discussionMode=2".
            string areaUrl = thread.BIAsset.IsPublished ? "assets" : "settings/drafts";

            var threadUrl = CreateAbsoluteUrl(thread.SourceSystemId, $"{areaUrl}?id={thread.BIAssetId}&mode=3&thread={thread.Id}&discussionMode=2");

            NotificationLink = threadUrl;
            NotificationTitle = "New reply to " + thread.Subject;
            NotificationBody = "Click here to view this discussion.";

            EmailSubject = template.Subject;
            EmailBody = template.Body.Replace("{{Url}}", threadUrl);
            // The subject is HTML-encoded for the email body but used unencoded in the in-app
            // title.
            EmailBody = EmailBody.Replace("{{Title}}", WebUtility.HtmlEncode(thread.Subject));
            EmailBody = EmailBody.Replace("{{NodeUrl}}", GetAbsoluteUrl);
        }
    }
}
