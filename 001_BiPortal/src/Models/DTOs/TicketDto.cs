/*
 * Converts a ticket entity and its notes into transfer objects. The entity constructor maps each
 * note to a TicketNoteDto, copies the scalar fields, turns Status into text, and groups the
 * ticket's terms by term set with ConvertTermsToTaggedTermSets. TicketNoteDto is the note shape
 * held in Notes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ticket = BiPortal.Models.Entities.Ticket;
using TicketNote = BiPortal.Models.Entities.TicketNote;

namespace BiPortal.Models.DTOs
{
    public class TicketDto
    {
        public TicketDto()
        {
        }
        /// <summary>
        /// Notes are mapped first and assigned after the scalar fields, so Notes ends up holding
        /// the finished list.
        /// </summary>
        public TicketDto(Ticket ticket)
        {
            // ToList runs the projection once here, so Notes holds a materialised list rather than
            // a deferred query over the entity's notes.
            var notes = ticket.Notes.Select(
                x => new TicketNoteDto()
                {
                    Id = x.Id,
                    Note = x.Note,
                    CreatedBy = x.CreatedBy,
                    CreatedDate = x.CreatedDate,
                    TicketId = x.TicketId,
                    SourceSystemId = x.SourceSystemId
                }).ToList();

            Id = ticket.Id;
            Title = ticket.Title;
            AssignedTo = ticket.AssignedTo;
            CreatedDate = ticket.CreatedDate;
            UpdatedDate = ticket.UpdatedDate;
            CreatedBy = ticket.CreatedBy;
            UpdatedBy = ticket.UpdatedBy;
            Description = ticket.Description;
            // ToString stores the status as text rather than as its original type.
            Status = ticket.Status.ToString();
            // Same fold as in ThreadDto: terms 10 and 11 in set 5 plus term 12 in set 7 give
            // [{5:[10,11]},{7:[12]}], with sets kept in first-seen order.
            TicketTerms = ticket.TicketTerms.Aggregate(new List<TaggedTermSet>(), (current, item) => ConvertTermsToTaggedTermSets(current, item));
            BiAssetId = ticket.BIAssetId;
            Notes = notes;
            SourceSystemId = ticket.SourceSystemId;
        }

        public int Id { get; set; }
        public string Title { get; set; }
        public Guid AssignedTo { get; set; }
        public DateTimeOffset CreatedDate { get; set; }
        public DateTimeOffset UpdatedDate { get; set; }
        public Guid CreatedBy { get; set; }
        public Guid UpdatedBy { get; set; }
        /// <summary>
        /// Nullable, so a ticket can exist without a linked asset.
        /// </summary>
        public int? BiAssetId { get; set; }
        public string Description { get; set; }
        public string Status { get; set; }
        public int SourceSystemId { get; set; }
        public virtual List<TicketNoteDto> Notes { get; set; }
        public List<TaggedTermSet> TicketTerms { get; set; }

        /// <summary>
        /// Appends the term's id to its set's group, creating the group on first sight, and returns
        /// the same list for the next Aggregate step. Duplicate ids are kept.
        /// </summary>
        private List<TaggedTermSet> ConvertTermsToTaggedTermSets(List<TaggedTermSet> current, Models.Entities.Term item)
        {
            var currentTaggedTermSet = current.FirstOrDefault(x => x.TermSet == item.TermSetId);

            if (currentTaggedTermSet == null)
            {
                currentTaggedTermSet = new TaggedTermSet()
                {
                    TermSet = item.TermSetId,
                    Terms = new List<int>() { item.Id }
                };
                current.Add(currentTaggedTermSet);
            }
            else
            {
                currentTaggedTermSet.Terms.Add(item.Id);
            }

            return current;
        }
    }

    public class TicketNoteDto
    {
        public int Id { get; set; }
        public string Note { get; set; }
        public Guid CreatedBy { get; set; }
        public DateTimeOffset CreatedDate { get; set; }
        public int TicketId { get; set; }
        /// <summary>
        /// The TicketDto constructor does not set Subscribed, so notes built there always have it
        /// false.
        /// </summary>
        public bool Subscribed { get; set; }
        public int SourceSystemId { get; set; }
    }
}
