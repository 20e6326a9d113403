/*
 * Represents a named glossary entity whose type is a BIAssetType, referenced through EntityTypeId.
 * It links to other entities as sources and targets, carries custom attributes and may hold an
 * association to an outside object.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using BiPortal.Classes.DataGlossary;
using BiPortal.Models.Extensions;

namespace BiPortal.Models.Entities
{
    public class Entity : SourcedRecord
    {
        public int EntityTypeId { get; set; }

        [Required]
        public string Name { get; set; }

        [ForeignKey("EntityTypeId")]
        public virtual BIAssetType BIAssetType { get; set; }

        public virtual ICollection<Entity> Sources { get; set; }

        public virtual ICollection<Entity> Targets { get; set; }

        public virtual ICollection<CustomAttribute> CustomAttributes { get; set; }

        /// <summary>
        /// The SQL default is 1, so rows inserted without a value are published.
        /// </summary>
        [SqlDefaultValue(DefaultValue = "1")]
        public bool IsPublished { get; set; }
        public string AssociatedObjectId { get; set; }
        public EntityAssociationType? AssociationType { get; set; }
    }
}
