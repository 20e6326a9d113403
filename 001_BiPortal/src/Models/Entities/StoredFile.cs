/*
 * Stored binary file with its name, type, MIME type and an associated id; the type is kept as text
 * and exposed as an enum.
 */
using BiPortal.Models.Enums;
using BiPortal.Classes.Utils;
using BiPortal.Models.Extensions;
using System.ComponentModel.DataAnnotations.Schema;

namespace BiPortal.Models.Entities
{
    public class StoredFile : SourcedRecord
	{
		public string Filename { get; set; }
		
		[SqlDefaultValue(DefaultValue = "''")]
        public string FileTypeVal { get; set; }

        [NotMapped]
        public StoredFileType FileType
        {
            // An empty FileTypeVal, which is also the column default, maps to Unknown without
            // parsing; any other text goes through ParseEnum.
            get { return FileTypeVal == string.Empty ? StoredFileType.Unknown : FileTypeVal.ParseEnum<StoredFileType>(); }
            set { FileTypeVal = value.ToString(); }
        }

        public byte[] Data { get; set; }

        [SqlDefaultValue(DefaultValue = "''")]
        public string MimeType { get; set; }

        [SqlDefaultValue(DefaultValue = "0")]
        public int AssociatedId { get; set; }
    }
}
