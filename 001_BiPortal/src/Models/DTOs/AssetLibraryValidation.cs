/*
 * Result of checking one asset library item: validity, version, needed features (embedding, OAuth
 * proxy, UPN, HTTP call) and any error message.
 */
namespace BiPortal.Models.DTOs
{
    public class AssetLibraryValidation
    {
        public int Id { get; set; }
        public bool IsValid { get; set; }
        public string Version { get; set; }
        public bool HasEmbedding { get; set; }
        public bool RequiresOAuthProxy { get; set; }
        public bool RequiresUpn { get; set; }
        public bool RequiresHttpCall { get; set; }
        public string ErrorMessage { get; set; }
    }
}
