/*
 * Carries a helpdesk request for email: title, description, creator and time, an optional asset or
 * source system id, and terms grouped by term set.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace BiPortal.Models.DTOs
{
    public class ExternalHelpdeskEmail
    {
        public int? BIAssetId { get; set; }

        public int? SourceSystemId { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public DateTimeOffset CreatedDate { get; set; }
        public Guid CreatedBy { get; set; }

        public List<TaggedTermSet> Terms { get; set; }
    }
}
