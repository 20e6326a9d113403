/*
 * Stores an uploaded asset file with its bytes, MIME type and version. It is tied one-to-one to a
 * BIAssetType and carries capability flags and an error message.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BiPortal.Models.Entities
{
    public class AssetLibrary
    {
        /// <summary>
        /// Id is both the primary key and the foreign key, so a library row shares its Id with one
        /// BIAssetType.
        /// </summary>
        [Key, ForeignKey("BIAssetType")]
        public int Id { get; set; }
        public string Filename { get; set; }
        /// <summary>
        /// This path is computed, not stored. Id 5 with Version "3" gives /api/AssetLibrary/5?v=3,
        /// so a new Version changes the URL.
        /// </summary>
        [NotMapped]
        public string Path { get => $"/api/AssetLibrary/{Id}?v={Version}"; }
        public byte[] Data { get; set; }
        public string MimeType { get; set; }
        //uncommitted data or invalid asset should not appear in UI
        public bool IsValid { get; set; }
        public string Version { get; set; }
        public bool HasEmbedding { get; set; }
        public bool RequiresOAuthProxy { get; set; }
        public bool RequiresUpn { get; set; }
        public bool RequiresHttpCall { get; set; }
        public string ErrorMessage { get; set; }

        public virtual BIAssetType BIAssetType { get; set; }
    }
}
