/*
 * One tag string per row; the connector merges these strings with the BIAsset's existing tags.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace BiPortal.Classes.Connectors.CustomAssets.CustomAssetsEntities
{
    public class AssetTag
    {
        public int Id { get; set; }

        [ForeignKey("Asset")]
        public int AssetId { get; set; }
        public virtual Asset Asset { get; set; }

        public string Tag { get; set; }
    }
}
