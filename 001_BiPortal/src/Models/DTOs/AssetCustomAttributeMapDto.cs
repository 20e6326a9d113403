/*
 * Groups one custom attribute type with the values recorded for it.
 */
using System.Collections.Generic;

namespace BiPortal.Models.DTOs
{
    public class AssetCustomAttributeMapDto
    {
        public CustomAttributeTypeDto CustomAttributeType { get; set; } 
        public IEnumerable<CustomAttributeDto> CustomAttributeValues { get; set; }
    }
}
