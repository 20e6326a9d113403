namespace BiPortal.Models.DTOs
{
    /// <summary>
    /// Asset type settings, including the embedding and proxy requirements for its source.
    /// </summary>
    public class AssetType
    {
        public int Id { get; set; }
        public string Type { get; set; }
        public string SubType { get; set; }
        public string Category { get; set; }
        public string CardLayout { get; set; }
        public string Icon { get; set; }
        public string IconColor { get; set; }
        public string Action { get; set; }
        public bool EmbedAssets { get; set; }
        public bool ShowLink { get; set; }
        public string OAuthProxyIds { get; set; }
        public int HttpCallId { get; set; }
        public int SourceSystemId { get; set; }

        /// <summary>
        /// True if there is no emebeding property on the data source (stops embeding choice being presented to user)
        /// </summary>
        public bool CanEmbed { get; set; }
        public bool RequiresOAuthProxy { get; set; }
        public bool RequiresHttpCall { get; set; }
    }
}
