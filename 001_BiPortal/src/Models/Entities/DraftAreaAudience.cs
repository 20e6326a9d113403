/*
 * Links one audience Guid to a DraftArea. An area with several audiences has several rows.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BiPortal.Models.Entities
{
    public class DraftAreaAudience : SourcedRecord
    {
        [ForeignKey("DraftArea")]
        public int DraftAreaId { get; set; }
        public Guid Audience { get; set; }

        public DraftArea DraftArea { get; set; }
    }
}
