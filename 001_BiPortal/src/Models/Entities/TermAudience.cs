/*
 * Links one audience Guid to a Term. Term is not virtual, so it loads only when explicitly
 * included.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BiPortal.Models.Entities
{
    public class TermAudience : SourcedRecord
    {
        public int TermId { get; set; }

        [ForeignKey("TermId")]
        public Term Term { get; set; }
        public Guid Audiences { get; set; }
    }
}
