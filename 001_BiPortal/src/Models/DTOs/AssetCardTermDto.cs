/*
 * Flattened view of an asset for card display. It joins the asset's own fields with its type's
 * presentation settings (category, layout, icon, colour, link visibility), embedding and OAuth
 * proxy settings, a favourite flag and usage, and the term, term set and draft area it sits under.
 * Tags, experts and usage are single strings here, unlike the list-typed fields on Asset.
 */
namespace BiPortal.Models.DTOs
{
    public class AssetCardTermDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Connection { get; set; }
        public int AssetTypeId { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public string SubType { get; set; }
        public string CardLayout { get; set; }
        public string Icon { get; set; }
        public string IconColor { get; set; }
        public string Tags { get; set; }
        public string Experts { get; set; }
        public bool ShowLink { get; set; }
        public int SourceSystemId { get; set; }
        public string SourceSystemType { get; set; }
        public string EmbedParameters { get; set; }
        public bool EmbedAsset { get; set; }
        public int OAuthProxyId { get; set; }
        public bool IsFavourite { get; set; }
        public string Usage { get; set; }
        public int TermId { get; set; }
        public int TermSetId { get; set; }
        public int DraftAreaId { get; set; }
    }
}
