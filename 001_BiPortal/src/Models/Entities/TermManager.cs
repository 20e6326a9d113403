/*
 * Links one Guid, stored as Audiences, to a Term or a TermSet. Both keys are nullable, so either
 * one can be absent.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BiPortal.Models.Entities
{
    public class TermManager : SourcedRecord
    {
        public int? TermId { get; set; }

        [ForeignKey("TermId")]
        public virtual Term Term { get; set; }
        public int? TermSetId { get; set; }

        [ForeignKey("TermSetId")]
        public virtual TermSet TermSet { get; set; }
        public Guid Audiences { get; set; }
    }
}
