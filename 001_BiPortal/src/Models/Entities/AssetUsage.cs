/*
 * Holds usage counts for one asset per YearMonthId: total interactions, unique users and the
 * latest interaction time.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BiPortal.Models.Entities
{
    public class AssetUsage
    {
        public int Id { get; set; }
        [ForeignKey("BIAsset")]
        public int AssetId { get; set; }
        public int YearMonthId { get; set; }
        public int Interactions { get; set; }

        // Number of unique users
        public int UniqueInteractions { get; set; }
        public DateTimeOffset Recency { get; set; }
        public virtual BIAsset BIAsset { get; set; }

        /// <summary>
        /// Returns null when BIAsset is null or not loaded.
        /// </summary>
        [NotMapped]
        public string AssetName { 
            get => BIAsset?.Name; 
        }
    }
}
