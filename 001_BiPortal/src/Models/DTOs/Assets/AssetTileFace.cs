/*
 * Data needed to show an asset on a tile: its URL, asset type id, OAuth proxy id and embed
 * parameters held as a JSON array.
 */
using Newtonsoft.Json.Linq;

namespace BiPortal.Models.DTOs.Assets
{
    public class AssetTileFace
    {
        public string Url { get; set; }
        public int AssetTypeId { get; set; }
        public int OAuthProxyId { get; set; }

        /// https://learn.microsoft.com/en-us/power-bi/collaborate-share/service-embed-secure
        public JArray EmbedParams { get; set; }
    }
}
