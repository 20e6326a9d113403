/*
 * Request ticket with assignment and audit fields, an optional asset link and notes, with terms
 * linked relationally as well as through an obsolete string.
 */
using BiPortal.Classes.Utils;
using BiPortal.Models.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace BiPortal.Models.Entities
{
    public class Ticket : SourcedRecord
	{
		public string Title { get; set; }
		public Guid AssignedTo { get; set; }
		public DateTimeOffset CreatedDate { get; set; }
		public DateTimeOffset UpdatedDate { get; set; }
		public Guid CreatedBy { get; set; }
		public Guid UpdatedBy { get; set; }
		/// <summary>
		/// Nullable, so a ticket need not refer to an asset, unlike Thread.
		/// </summary>
		public int? BIAssetId { get; set; }
		public string Description { get; set; }
		public string Status { get; set; }

        /// <summary>
        /// Status holds the stored text; RequestStatus parses it with ParseEnum on each read and
        /// writes the enum name on set, so both stay in step.
        /// </summary>
        [NotMapped]
		public RequestTypes RequestStatus {
            get
            {
                return Status.ParseEnum<RequestTypes>();
            }
            set
            {
                Status = value.ToString();
            }
        }

        [Obsolete("Use relational structure instead")]
        public string Terms { get; set; }
		
		public virtual ICollection<TicketNote> Notes { get; set; }

		/// <summary>
		/// New relational terms structure
		/// </summary>
		public virtual ICollection<Term> TicketTerms { get; set; }
	}
}
