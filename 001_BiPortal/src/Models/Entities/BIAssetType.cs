/*
 * Defines an asset type through display fields, flags and text columns that default to '[]', such
 * as OAuthProxyIds and CardLayout. Each type links to its assets, entities, custom attribute types
 * and an optional AssetLibrary file. The static converters move proxy id lists between JSON text
 * and List<int>. ToDto flattens the type, together with its AssetLibrary capabilities, into a
 * DTOs.AssetType.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using BiPortal.Models.Extensions;
using Newtonsoft.Json;

namespace BiPortal.Models.Entities
{
    public class BIAssetType : SourcedRecord
    {
        public string Type { get; set; }
        public string SubType { get; set; }
        public string Category { get; set; }
        public string Icon { get; set; }
        public string IconColor { get; set; }
        public string Action { get; set; }

        [SqlDefaultValue(DefaultValue = "0")] 
        public bool EmbedAssets { get; set; }
        
        [SqlDefaultValue(DefaultValue = "1")] 
        public bool ShowLink { get; set; }

        [Obsolete("This field is no longer in use, to be removed in a future version")]
        public string AssetEmbedCode { get; set; }

        [SqlDefaultValue(DefaultValue = "0")]
        [Obsolete("This field is no longer in use, to be removed in a future version")]
        public int OAuthProxyId { get; set; }

        [SqlDefaultValue(DefaultValue = "0")]
        public int HttpCallId { get; set; }

        [SqlDefaultValue(DefaultValue = "'[]'")]
        public string OAuthProxyIds { get; set; }

        [SqlDefaultValue(DefaultValue = "'[]'")]
        public string CardLayout { get; set; }
        public virtual ICollection<BIAsset> BIAssets { get; set; }
        public virtual ICollection<Entity> Entities { get; set; }
        public virtual AssetLibrary AssetLibrary { get; set; }
        public virtual ICollection<CustomAttributeType> CustomAttributeTypes { get; set; }

        /// <summary>
        /// Null or empty text gives an empty list. Otherwise the text is parsed as a JSON int
        /// array, so "[2,5]" gives [2,5], and malformed text makes JsonConvert throw.
        /// </summary>
        public static List<int> ConvertOAuthProxyIds(string oAuthProxyIds)
        {
            if (oAuthProxyIds == null || oAuthProxyIds.Length == 0)
            {
                return new List<int>();
            }

            return JsonConvert.DeserializeObject<List<int>>(oAuthProxyIds);
        }

        /// <summary>
        /// Inverse of ConvertOAuthProxyIds: [3,7] becomes "[3,7]", the text form kept in
        /// OAuthProxyIds.
        /// </summary>
        public static string ConvertOAuthProxies(IEnumerable<int> oAuthProxies)
        {
            return JsonConvert.SerializeObject(oAuthProxies);
        }

        /// <summary>
        /// The three capability flags come from AssetLibrary and are false when no library row is
        /// loaded. CanEmbed also needs the file to be both valid and have embedding.
        /// </summary>
        public DTOs.AssetType ToDto() => new DTOs.AssetType
        {
            Type = Type,
            SubType = SubType,
            Action = Action,
            EmbedAssets = EmbedAssets,
            ShowLink = ShowLink,
            Icon = Icon,
            IconColor = IconColor,
            Category = Category,
            HttpCallId = HttpCallId,
            OAuthProxyIds = OAuthProxyIds,
            CardLayout = CardLayout,
            Id = Id,
            SourceSystemId = SourceSystemId,
            RequiresOAuthProxy = AssetLibrary != null && AssetLibrary.RequiresOAuthProxy,
            CanEmbed = AssetLibrary != null && AssetLibrary.IsValid && AssetLibrary.HasEmbedding,
            RequiresHttpCall = AssetLibrary != null && AssetLibrary.RequiresHttpCall
        };
    }


}
