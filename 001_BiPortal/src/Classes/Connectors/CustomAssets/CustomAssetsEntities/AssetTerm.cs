/*
 * TermId is matched against portal Term ids, and ids with no matching Term are ignored by the
 * connector.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace BiPortal.Classes.Connectors.CustomAssets.CustomAssetsEntities
{
    public class AssetTerm
    {
        public int Id { get; set; }

        [ForeignKey("Asset")]
        public int AssetId { get; set; }
        public virtual Asset Asset { get; set; }
        public int TermId { get; set; }
    }
}
