/*
 * Flat view model describing one asset as it appears on a card: identity, display text, icon
 * styling, tags, draft area, grouped terms, experts, embedding options and per-user flags such as
 * favourite status. It holds no logic, and every value is set by the code that builds it.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;


namespace BiPortal.Models.DTOs
{
    public class AssetCard
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Connection { get; set; }
        public int AssetTypeId { get; set; }
        public string Category { get; set; }
        public string Type { get; set; }
        public string Description { get; set; }
        public string SubType { get; set; }
        public string CardLayout { get; set; }
        public string Icon { get; set; }
        public string IconColor { get; set; }
        public string Tags { get; set; }
        public DraftAreaDto DraftArea { get; set; }
        public List<TaggedTermSet> Terms { get; set; }
        public string Experts { get; set; }

        public bool ShowLink { get; set; }
        public string SourceSystemType { get; set; }
        public string EmbedParameters { get; set; }
        public bool EmbedAsset { get; set; }
        public int OAuthProxyId { get; set; }
        public bool IsFavourite { get; set; }
        public string Usage { get; set; }
        public int SourceSystemId { get; set; }
        /// <summary>
        /// The constructor is internal, so only code in this assembly can create instances, and it
        /// does so through object initialisers.
        /// </summary>
        internal AssetCard()
        { }
    }
}
