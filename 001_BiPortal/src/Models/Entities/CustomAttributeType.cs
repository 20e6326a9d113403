using System.Collections.Generic;

namespace BiPortal.Models.Entities
{
    /// <summary>
    /// This is the entity to manage schema setups for the custom attributes 
    /// </summary>
    public class CustomAttributeType : SourcedRecord
    {
        /// <summary>
        /// Type and SubType are text, and this code does not check them.
        /// </summary>
        public string Name { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public string SubType { get; set; }
        public bool IsRequired { get; set; }
        /// <summary>
        /// When true this attribute is pinned to the top of the publish portal.
        /// The fields below are pinned according to the following order:
        /// parent, description, source, 
        /// 3-6 dealt with by user of attributes,
        /// update frequency, contains PII, cost, business criticality, custodian
        /// </summary>
        public bool IsPinned { get; set; }
        
        public virtual ICollection<CustomAttribute> CustomAttributes { get; set; }
        /// <summary>
        /// The asset types that use this attribute schema.
        /// </summary>
        public virtual ICollection<BIAssetType> EntityTypes { get; set; }

    }
}
