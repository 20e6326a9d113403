/*
 * Term inside a term set, forming a tree through ParentId and linked to audiences, managers,
 * tickets, threads and assets through relational collections.
 */
using BiPortal.Models.Extensions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace BiPortal.Models.Entities
{
    public class Term : SourcedRecord
    {
        public string DisplayName { get; set; }
        public int Order { get; set; }

        public int TermSetId { get; set; }

        /// <summary>
        /// JsonIgnore leaves the term set out of serialised terms, which stops a loop back through
        /// TermSet.Terms.
        /// </summary>
        [ForeignKey(nameof(TermSetId))]
        [JsonIgnore]
        public TermSet TermSet { get; set; }
        /// <summary>
        /// A null ParentId marks a root term; the recursive queries in TermSet seed from such rows.
        /// </summary>
        public int? ParentId { get; set; }
        public Term Parent { get; set; }

        [Obsolete("Use relational structure instead")]
        public string Audiences { get; set; }

        [NotMapped]
        public string Managers { get; set; }

        public virtual ICollection<TermAudience> TermAudiences { get; set; }
        public virtual ICollection<TermManager> TermManagers { get; set; }
        public virtual ICollection<Ticket> Tickets { get; set; }
        public virtual ICollection<Thread> Threads { get; set; }
        public virtual ICollection<BIAsset> BIAssets { get; set; }
    }
}
