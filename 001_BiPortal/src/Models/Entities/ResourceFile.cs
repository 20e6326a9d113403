/*
 * Stores an uploaded file with its MIME type and load settings.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace BiPortal.Models.Entities
{
    public class ResourceFile : SourcedRecord
    {
        public string Filename { get; set; }
        
        /// <summary>
        /// "site.css" gives /api/ResourceFiles/site.css. Filename is inserted unencoded.
        /// </summary>
        [NotMapped]
        public string Path { get => "/api/ResourceFiles/" + Filename; }

        public byte[] Data { get; set; }
        public string MimeType { get; set; }

        public bool LoadGlobal { get; set; }
        public int LoadOrder { get; set; }
    }
}
