/*
 * Links a subscriber Guid to a Thread and builds such rows from Guid strings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace BiPortal.Models.Entities
{
    public class ThreadSubscriber : SourcedRecord
    {
        [ForeignKey("Thread")]
        public int ThreadId { get; set; }
        public virtual Thread Thread { get; set; }
        public Guid Subscriber { get; set; }

        /// <summary>
        /// Guid.Parse throws on null or malformed text.
        /// </summary>
        public static ThreadSubscriber FromString(string subscriber, int sourceSystemId, int threadId) => new ThreadSubscriber
        {
            Subscriber = Guid.Parse(subscriber),
            ThreadId = threadId,
            SourceSystemId = sourceSystemId
        };

        /// <summary>
        /// Select is deferred: the strings are parsed only when the result is enumerated, and each
        /// enumeration builds new objects.
        /// </summary>
        public static IEnumerable<ThreadSubscriber> FromListOfString(IEnumerable<string> subscribers, int sourceSystemId, int threadId) => subscribers.Select(subscriber => FromString(subscriber, sourceSystemId, threadId));
    }
}
