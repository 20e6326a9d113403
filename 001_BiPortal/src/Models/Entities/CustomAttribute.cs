using System.ComponentModel.DataAnnotations.Schema;
using BiPortal.Classes.DataGlossary;
using BiPortal.Interfaces.DataGlossary;

namespace BiPortal.Models.Entities
{
    /// <summary>
    /// A single instance of a custom attribute type on a per entity basis 
    /// </summary>
    public class CustomAttribute : SourcedRecord, ICustomAttribute
    {
 
        public int EntityId { get; set; }

        [ForeignKey("EntityId")]
        public virtual Entity Entity { get; set; }

        public int CustomAttributeTypeId { get; set; }

        [ForeignKey("CustomAttributeTypeId")]
        public virtual CustomAttributeType CustomAttributeType { get; set; }

        public string Value { get; set; }
        
    }
}
