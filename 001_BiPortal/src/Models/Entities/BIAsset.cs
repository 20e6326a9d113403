/*
 * Describes a BI asset: its name and description, audit dates and user Guids, a type from
 * BIAssetType and an optional DraftArea. It also links to the asset's threads, usage logs, usage
 * totals, terms and tags. Id, source system and sync time come from SourcedRecord.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using BiPortal.Classes.Utils;
using BiPortal.Models.Extensions;

namespace BiPortal.Models.Entities
{
    public class BIAsset : SourcedRecord
    {
        public bool IsPublished { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }

        public DateTimeOffset RegisteredDate { get; set; }
        public DateTimeOffset? PublishedDate { get; set; }
        public DateTimeOffset UpdatedDate { get; set; }

        public Guid RegisteredBy { get; set; }
        public Guid? UpdatedBy { get; set; }
        public Guid PublishedBy { get; set; }

        public string Connection { get; set; }

        [Obsolete("Use relational structure instead")]
        public string Tags { get; set; }
        [Obsolete("Use relational structure instead")]
        public string Terms { get; set; }

        public string Experts { get; set; }
        public bool DoNotEmbed { get; set; }

        /// <summary>
        /// The SQL column default is the literal '[]'.
        /// </summary>
        [SqlDefaultValue(DefaultValue = "'[]'")] 
        public string EmbedParameters { get; set; }

        /// <summary>
        /// The SQL default is 0. This column ties the asset to a BIAssetType row.
        /// </summary>
        [SqlDefaultValue(DefaultValue = "0")]
        [ForeignKey("BIAssetType")]
        public int BIAssetTypeId { get; set; }
        public virtual BIAssetType BIAssetType { get; set; }

        /// <summary>
        /// Nullable, so an asset need not belong to any DraftArea.
        /// </summary>
        [ForeignKey("DraftArea")]
        public int? DraftAreaId { get; set; }
        public virtual DraftArea DraftArea { get; set; }
        

        [SqlDefaultValue(DefaultValue = "0")]
        public int OAuthProxyId { get; set; }
        public virtual ICollection<Thread> Threads { get; set; }

        public virtual ICollection<UsageLog> UsageLogs { get; set; }

        public virtual ICollection<AssetUsage> AssetUsage { get; set; }
        public virtual ICollection<Term> BIAssetTerms { get; set; }
        public virtual ICollection<Tag> BIAssetTags { get; set; }
    }
}
