/*
 * Logs one user action of a LogType at a given time, optionally tied to a BIAsset, along with an
 * AssociatedId.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BiPortal.Models.Entities
{
    public class UsageLog
    {
        [Key]
        public int Id { get; set; }
        public Guid User { get; set; }
        public DateTimeOffset Logged { get; set; }
        public Enums.LogType Type { get; set; }
        [ForeignKey("BIAsset")]
        public int? BIAssetId { get; set; }
        public int AssociatedId { get; set; }
        
        public virtual BIAsset BIAsset { get; set; }
        
        /// <summary>
        /// Null when no BIAsset is linked or when it was not loaded.
        /// </summary>
        [NotMapped]
        public string AssetName { 
            get => BIAsset?.Name; 
        }
    }
}
