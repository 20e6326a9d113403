/*
 * Describes a hosted asset library: name, path, version, validity and error message, plus flags
 * for embedding and for OAuth proxy, HTTP call and UPN requirements.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace BiPortal.Models.DTOs
{
    public class HostedAssetLibrary
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public bool IsValid { get; set; }
        public string Version { get; set; }
        public bool HasEmbedding { get; set; }
        public bool RequiresOAuthProxy { get; set; }
        public bool RequiresHttpCall { get; set; }
        public bool RequiresUpn { get; set; }
        public string ErrorMessage { get; set; }
        internal string OAuthProxyIds { get; set; }
        /// <summary>
        /// Stored as JSON in OAuthProxyIds, so [3, 5] becomes "[3,5]". A null or empty string reads
        /// as an empty list. Each get returns a new list, so assign a whole list to change it.
        /// </summary>
        public List<int> OAuthProxies
        {
            get => OAuthProxyIds == null || OAuthProxyIds.Length == 0
                ? new List<int>()
                : JsonConvert.DeserializeObject<List<int>>(OAuthProxyIds);
            set => OAuthProxyIds = JsonConvert.SerializeObject(value);
        }
        public int HttpCall { get; set; }
        public string Upn { get; set; }
    }
}
