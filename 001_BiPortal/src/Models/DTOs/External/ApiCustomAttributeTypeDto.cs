/*
 * External API shape of a custom attribute type: its id, name, description, type and subtype,
 * whether it is required, and the ids of the entity types it applies to.
 */
using System.Collections.Generic;

namespace BiPortal.Models.DTOs.External
{
    public class ApiCustomAttributeTypeDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public string SubType { get; set; }
        public bool IsRequired { get; set; }
        public IEnumerable<int> EntityTypes { get; set; }
    }
}
