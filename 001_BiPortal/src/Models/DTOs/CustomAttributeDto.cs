/*
 * Carries one custom attribute value with its type id, entity id and an optional nested type
 * description, and builds itself from a CustomAttribute entity.
 */
using BiPortal.Interfaces.DataGlossary;
using BiPortal.Models.Entities;
namespace BiPortal.Models.DTOs
{
    public class CustomAttributeDto : ICustomAttribute
    {
        public int Id { get; set; }
        public int CustomAttributeTypeId { get; set; }
        public string Value { get; set; }
        public int EntityId { get; set; }

        public CustomAttributeTypeDto CustomAttributeType { get; set; }

        /// <summary>
        /// Copies the scalar fields. The nested type is converted through CustomAttributeTypeDto
        /// only when the entity's navigation property is non-null; otherwise it stays null.
        /// </summary>
        public static CustomAttributeDto FromCustomAttribute(CustomAttribute customAttribute)
        {
            return new CustomAttributeDto
            {
                CustomAttributeTypeId = customAttribute.CustomAttributeTypeId,
                CustomAttributeType = customAttribute.CustomAttributeType != null ? CustomAttributeTypeDto.FromCustomAttributeType(customAttribute.CustomAttributeType) : null,
                EntityId = customAttribute.EntityId,
                Id = customAttribute.Id,
                Value = customAttribute.Value
            };
        }

    }
}
