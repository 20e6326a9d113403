/*
 * Name and path of one hosted file, kept as a simple pair.
 */
namespace BiPortal.Models.DTOs
{
    public class HostedFile
    {
        public string Name { get; set; }
        public string Path { get; set; }
    }
}
