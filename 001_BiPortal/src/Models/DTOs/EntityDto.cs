/*
 * Describes one entity by id, name and type id, with its custom attribute values as
 * CustomAttributeDto items.
 */
using BiPortal.Models.Entities;
using System.Collections.Generic;

namespace BiPortal.Models.DTOs
{
    public class EntityDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int TypeId { get; set; }
        public IEnumerable<CustomAttributeDto> CustomAttributes { get; set; }
    }
}
