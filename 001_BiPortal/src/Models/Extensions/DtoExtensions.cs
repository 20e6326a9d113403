/*
 * Adds CreateDto extension methods that pass custom attribute entities, and their type entities,
 * to the matching static factory on each DTO class.
 */
using BiPortal.Models.DTOs;
using BiPortal.Models.Entities;

namespace BiPortal.Models.Extensions
{
    public static class DtoExtensions
    {
        public static CustomAttributeDto CreateDto(this CustomAttribute customAttribute)
        {
            return CustomAttributeDto.FromCustomAttribute(customAttribute);
        }

        public static CustomAttributeTypeDto CreateDto(this CustomAttributeType customAttributeType)
        {
            return CustomAttributeTypeDto.FromCustomAttributeType(customAttributeType);
        }
    }
}
