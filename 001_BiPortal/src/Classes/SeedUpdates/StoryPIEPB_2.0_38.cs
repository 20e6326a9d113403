/*
 * Rebuilds each discussion thread's subscriber list from the thread author and every distinct
 * comment author, gives each subscriber the thread's source system id, and saves once at the end.
 */
using BiPortal.Models;
using BiPortal.Models.Entities;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace BiPortal.Classes.SeedUpdates
{
    class PIEPB381 : ISeedUpdate
    {
        public string StoryId => "PIEPB381";


        public PIEPB381()
        {

        }

        public void Run(BiPortalDbContext ctx)
        {
            IQueryable<Thread> threads = ctx.Threads.Include(x=>x.Comments);
            foreach(Thread thread in threads)
            {
                // The thread author goes first, and a comment author is added only if not already
                // listed, so author A with comments by A, B and B gives subscribers A and B.
                List<System.Guid> subs = new List<System.Guid>() { thread.AuthorId };

                foreach(Comment comment in thread.Comments)
                {
                    if (!subs.Contains(comment.Author))
                    {
                        subs.Add(comment.Author);
                    }
                }

                List<ThreadSubscriber> threadSubscribers = subs.Select(x => new ThreadSubscriber
                {
                    Subscriber = x,
                    SourceSystemId = thread.SourceSystemId
                }).ToList();

                // Assigning a new collection replaces whatever subscriber list the thread had
                // loaded.
                thread.Subscribers = threadSubscribers;
            }

            ctx.SaveChanges();
        }
    }
}
