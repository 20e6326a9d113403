/*
 * Discussion thread tied to a BI asset, holding comments and subscribers, with terms linked both
 * through a relational collection and an obsolete string column.
 */
using BiPortal.Models.DTOs;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace BiPortal.Models.Entities
{
    public class Thread : SourcedRecord
    {
        public string Subject { get; set; }
        public DateTimeOffset UpdatedDate { get; set; }
        /// <summary>
        /// StartDate and EndDate are optional, unlike UpdatedDate, which is always present.
        /// </summary>
        public DateTimeOffset? StartDate { get; set; }
        public DateTimeOffset? EndDate { get; set; }
        public Guid AuthorId { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// All thread viewers
        /// </summary>
        public string Audiences { get; set; }

        public virtual ICollection<Comment> Comments { get; set; }

        [Obsolete("Use relational structure instead")]
        public string Terms { get; set; }
        
        /// <summary>
        /// BIAssetId is not nullable, so every thread row points at an asset through the BIAsset
        /// foreign key.
        /// </summary>
        public int BIAssetId { get; set; }

        [ForeignKey(nameof(BIAssetId))]
        public BIAsset BIAsset { get; set; }

        /// <summary>
        /// New relational terms structure
        /// </summary>
        public virtual ICollection<Term> ThreadTerms { get; set; }
        public virtual ICollection<ThreadSubscriber> Subscribers { get; set; }
    }
}
