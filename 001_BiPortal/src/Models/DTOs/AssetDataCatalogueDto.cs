/*
 * Bundles an entity id with its custom attribute type-to-values mappings.
 */
using System.Collections.Generic;

namespace BiPortal.Models.DTOs
{
    public class AssetDataCatalogueDto
    {
        public int EntityId { get; set; }
        public IEnumerable<AssetCustomAttributeMapDto> CustomAttributeMappings { get; set; }
    }
}
