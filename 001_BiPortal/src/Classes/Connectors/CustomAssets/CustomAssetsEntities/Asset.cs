/*
 * A row of the external Assets table. The connector stores Id as the BIAsset's SourceItemId
 * string, uses Type and SubType for the asset type, puts Url into the connection JSON and merges
 * the four child collections.
 */
using System.Collections.Generic;

namespace BiPortal.Classes.Connectors.CustomAssets.CustomAssetsEntities
{
    public class Asset
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Description { get; set; }
        public string SubType { get; set; }
        public string Url { get; set; }

        public virtual ICollection<AssetTag> AssetTags { get; set; }
        public virtual ICollection<AssetTerm> AssetTerms { get; set; }
        public virtual ICollection<AssetExpert> AssetExperts { get; set; }
        public virtual ICollection<AssetEmbedParameter> AssetEmbedParameters { get; set; }
    }
}
