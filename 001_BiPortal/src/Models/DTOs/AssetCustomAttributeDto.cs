/*
 * Pairs an asset id with the entity type id its custom attributes belong to.
 */
namespace BiPortal.Models.DTOs
{
    public class AssetCustomAttributeDto
    {
        public int AssetId { get; set; }
        public int EntityTypeId { get; set; }
    }
}
