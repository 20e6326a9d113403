/*
 * Subscribes users to a discussion thread, then starts sending notifications in the background.
 * Both methods drop the author from the list, add ThreadSubscriber rows through the caller's
 * context and save. They differ only in whether the thread's existing subscribers are filtered out
 * first. Sending uses its own DiscussionNotification and is not awaited.
 */
using BiPortal.Classes.Notifications.Types;
using BiPortal.Models;
using BiPortal.Models.Entities;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace BiPortal.Classes.Utils
{
    public static class ThreadSubscriberManagement
    {
        // Adds subscribers that are not yet subscribed and notifies the subscribers
        public static async Task UpdateAndNotifySubscribers(BiPortalDbContext db, List<string> subscribers, int sourceSystemId, int threadId, Guid author)
        {
            List<ThreadSubscriber> existingThreadSubscribers = await db.ThreadSubscribers.Where(threadSubscriber => threadSubscriber.ThreadId == threadId).ToListAsync();
            // Matching uses exact string equality, so entries must be in Guid's default lowercase
            // hyphenated form to be recognised as the author or as an existing subscriber.
            // Duplicates within subscribers are not collapsed.
            List<string> newSubscribers = subscribers.Where(subscriber => !subscriber.Equals(author.ToString())).Where(subscriber => !existingThreadSubscribers.Any(currentThreadSubscriber => currentThreadSubscriber.Subscriber.ToString().Equals(subscriber))).ToList();

            db.ThreadSubscribers.AddRange(ThreadSubscriber.FromListOfString(newSubscribers, sourceSystemId, threadId));

            // The save completes before sending is started.
            await db.SaveChangesAsync();

            // Not awaited: the returned task finishes once the save does, and the outcome of
            // sending is not reported to the caller.
            Task.Run(async () =>
            {
                using (DiscussionNotification notify = new DiscussionNotification(threadId, author))
                {
                    await notify.SendNotificationsAsync();
                }
            });
        }

        // Adds the provided subscribers by default as new subscribers and notifies them
        public static async Task AddAndNotifySubscribers(BiPortalDbContext db, List<string> subscribers, int sourceSystemId, int threadId, Guid author)
        {
            // Unlike UpdateAndNotifySubscribers, no existing-subscriber check is made, so every
            // non-author entry is inserted.
            List<string> newSubscribers = subscribers.Where(subscriber => !subscriber.Equals(author.ToString())).ToList();

            db.ThreadSubscribers.AddRange(ThreadSubscriber.FromListOfString(newSubscribers, sourceSystemId, threadId));

            await db.SaveChangesAsync();

            Task.Run(async () =>
            {
                using (DiscussionNotification notify = new DiscussionNotification(threadId, author))
                {
                    await notify.SendNotificationsAsync();
                }
            });
        }
    }
}
