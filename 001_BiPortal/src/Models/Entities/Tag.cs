/*
 * Defines a tag value with publish, notify and approval fields. Assets is not virtual, so EF will
 * not lazy-load it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace BiPortal.Models.Entities
{
    public class Tag : SourcedRecord
    {
        public String Value { get; set; }
        public bool IsPublished { get; set; }
        public bool IsNotified { get; set; }
        public Guid? CreatedBy { get; set; }
        public Guid? ApprovedBy { get; set; }
        public ICollection<BIAsset> Assets { get; set; }
    }
}
