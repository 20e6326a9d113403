/*
 * One sync run of a source system: start time, an optional end time, status text, message and the
 * asset count.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace BiPortal.Models.Entities
{
    public class SyncHistory
    {
        public int Id { get; set; }

        [ForeignKey(nameof(SourceSystem))]
        public int SourceSystemId { get; set; }
        public DateTimeOffset StartDate { get; set; }
        public DateTimeOffset? EndDate { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
        public int AssetCount { get; set; }

        public virtual SourceSystem SourceSystem { get; set; }
    }
}
