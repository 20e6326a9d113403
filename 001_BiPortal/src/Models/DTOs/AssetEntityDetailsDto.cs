/*
 * Lists the custom attribute types that apply to one entity, identified by EntityId.
 */
using System.Collections.Generic;

namespace BiPortal.Models.DTOs
{
    public class AssetEntityDetailsDto
    {
        public int EntityId { get; set; }
        public IList<CustomAttributeTypeDto> CustomAttributeTypes { get; set; }
    }
}
