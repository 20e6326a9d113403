/*
 * Copies an entity's name, type text and custom attributes into a plain model, keeping from each
 * attribute only its value and its type's name, type and subtype.
 */
using BiPortal.Models.Entities;
using System.Collections.Generic;
using System.Linq;

namespace BiPortal.Classes.Search
{
    internal class EntitySearchDataModel
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public IEnumerable<CustomAttribute> CustomAttributes { get; set; }

        public EntitySearchDataModel(Entity entity)
        {
            Name = entity.Name;
            // Type and subtype are joined by a comma and space, e.g. "Report, Monthly", and the
            // separator stays even when the subtype is empty.
            Type = $"{entity.BIAssetType.Type}, { entity.BIAssetType.SubType}";
            CustomAttributes = entity.CustomAttributes.Select(customAttribute => new CustomAttribute
            {
                Value = customAttribute.Value,
                CustomAttributeType = new CustomAttributeType
                {
                    Name = customAttribute.CustomAttributeType.Name,
                    Type = customAttribute.CustomAttributeType.Type,
                    SubType = customAttribute.CustomAttributeType.SubType
                }
            });
        }
    }
}
