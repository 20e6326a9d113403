/*
 * Stores a note on a Ticket with the author's Guid and the creation time. A note can also be built
 * from a TicketNoteDto.
 */
using BiPortal.Models.DTOs;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace BiPortal.Models.Entities
{
    public class TicketNote : SourcedRecord
    {
        /// <summary>
        /// The parameterless constructor lets Entity Framework materialise rows.
        /// </summary>
        public TicketNote() { }
        /// <summary>
        /// Copies the DTO fields, including Id. Only TicketId is copied; the Ticket navigation
        /// stays unset.
        /// </summary>
        public TicketNote(TicketNoteDto ticketnote)
        {
            this.Id = ticketnote.Id;
            this.Note = ticketnote.Note;
            this.CreatedBy = ticketnote.CreatedBy;
            this.CreatedDate = ticketnote.CreatedDate;
            this.TicketId = ticketnote.TicketId;
            this.SourceSystemId = ticketnote.SourceSystemId;
        }

        public string Note { get; set; }
        public Guid CreatedBy { get; set; }
        public DateTimeOffset CreatedDate { get; set; }
        
        [ForeignKey("Ticket")]
        public int TicketId { get; set; }
        public virtual Ticket Ticket { get; set; }
    }
}
