/*
 * External API shape of an entity type: id, type and subtype, plus the ids of its entities and of
 * its custom attribute types.
 */
using System.Collections.Generic;

namespace BiPortal.Models.DTOs.External
{
    public class ApiEntityTypeDto
    {
        public int Id { get; set; }
        public string Type { get; set; }
        public string SubType { get; set; }
        public IEnumerable<int> Entities { get; set; }
        public IEnumerable<int> CustomAttributeTypes { get; set; }
    }
}
