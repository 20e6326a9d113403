/*
 * Pairs one asset id with one entity id to link the two.
 */
namespace BiPortal.Models.DTOs.Assets
{
    public class AssetToEntity
    {
        public int AssetId { get; set; }
        public int EntityId { get; set; }
    }
}
