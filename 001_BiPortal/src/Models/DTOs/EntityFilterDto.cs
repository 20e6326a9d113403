/*
 * Describes one entity with its id, name, type id, type and subtype text, and icon and icon color.
 * It also carries its custom attribute values and a list of CustomAttributeTypeDto.
 */
using System.Collections.Generic;

namespace BiPortal.Models.DTOs
{
    public class EntityFilterDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int TypeId { get; set; }
        public string Type { get; set; }
        public string SubType { get; set; }
        public string Icon { get; set; }
        public string IconColor { get; set; }
        public IEnumerable<CustomAttributeDto> CustomAttributes { get; set; }
        public IEnumerable<CustomAttributeTypeDto> CustomAttributeTypes { get; set; }
    }
}
