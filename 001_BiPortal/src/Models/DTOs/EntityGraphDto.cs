/*
 * Describes one entity as a graph node: id, name, type name, color and icon, a Depth, integer
 * Sources and Targets lists, and its custom attribute values.
 */
using System.Collections.Generic;

namespace BiPortal.Models.DTOs
{
    public class EntityGraphDto
    {
        public int EntityId { get; set; }
        public string EntityName { get; set; }
        public int TypeId { get; set; }
        public string TypeName { get; set; }
        public string TypeColor { get; set; }
        public string TypeIcon { get; set; }
        public int Depth { get; set; }
        public IEnumerable<int> Sources { get; set; }
        public IEnumerable<int> Targets { get; set; }

        public IEnumerable<CustomAttributeDto> CustomAttributes { get; set; }
    }
}
