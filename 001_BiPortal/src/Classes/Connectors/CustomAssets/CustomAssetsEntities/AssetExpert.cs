/*
 * Links an asset to a user Guid; the connector adds that UserId to the asset's Experts JSON array
 * when it is not already there.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System;

namespace BiPortal.Classes.Connectors.CustomAssets.CustomAssetsEntities
{
    public class AssetExpert
    {
        public int Id { get; set; }

        [ForeignKey("Asset")]
        public int AssetId { get; set; }
        public virtual Asset Asset { get; set; }

        public Guid UserId { get; set; }
    }
}
