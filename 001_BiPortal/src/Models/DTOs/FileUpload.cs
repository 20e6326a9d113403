/*
 * Upload payload pairing a file name with the file's contents held as a string.
 */
namespace BiPortal.Models.DTOs
{
    public class FileUpload
    {
        public string FileName { get; set; }
        public string FileData { get; set; }
    }
}
