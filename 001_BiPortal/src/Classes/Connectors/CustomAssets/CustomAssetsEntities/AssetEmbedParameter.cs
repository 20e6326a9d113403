/*
 * A key/value row; the connector uses Key as the EmbedParameter Id, replacing the value of a
 * matching entry or appending a new one.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace BiPortal.Classes.Connectors.CustomAssets.CustomAssetsEntities
{
    public class AssetEmbedParameter
    {
        public int Id { get; set; }

        [ForeignKey("Asset")]
        public int AssetId { get; set; }
        public virtual Asset Asset { get; set; }

        public string Key { get; set; }
        public string Value { get; set; }
    }
}
