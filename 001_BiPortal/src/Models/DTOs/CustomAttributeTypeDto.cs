/*
 * Converts a CustomAttributeType entity into a DTO that includes its attribute values and the ids
 * of the BIAssetType entries it lists.
 */
using BiPortal.Models.Entities;
using BiPortal.Models.Extensions;
using System.Collections.Generic;
using System.Linq;

namespace BiPortal.Models.DTOs
{
    public class CustomAttributeTypeDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public string SubType { get; set; }
        public bool IsRequired { get; set; }
        public bool IsPinned { get; set; }
        public int? SourceSystemId { get; set; }
        /// <summary>
        /// Only the Id of each BIAssetType is kept.
        /// </summary>
        public IEnumerable<int> EntityTypes { get; set; }
        public IEnumerable<CustomAttributeDto> CustomAttributes { get; set; }

        /// <summary>
        /// Null collections on the entity are treated as empty. CustomAttributes is copied into a
        /// new List at once, each item going through the CreateDto extension. EntityTypes stays a
        /// deferred Select, so it reads the entity's EntityTypes list again each time it is
        /// enumerated.
        /// </summary>
        public static CustomAttributeTypeDto FromCustomAttributeType(CustomAttributeType customAttributeType)
        {
            return new CustomAttributeTypeDto
            {
                CustomAttributes = new List<CustomAttributeDto>(
                    (customAttributeType.CustomAttributes ?? new List<CustomAttribute>())
                    .Select<CustomAttribute, CustomAttributeDto>(customAttribute => customAttribute.CreateDto())),
                Description = customAttributeType.Description,
                EntityTypes = (customAttributeType.EntityTypes ?? new List<BIAssetType>()).Select(entityType => entityType.Id),
                Id = customAttributeType.Id,
                IsPinned = customAttributeType.IsPinned,
                IsRequired = customAttributeType.IsRequired,
                Name = customAttributeType.Name,
                SourceSystemId = customAttributeType.SourceSystemId,
                SubType = customAttributeType.SubType,
                Type = customAttributeType.Type
            };
        }
    }
}
