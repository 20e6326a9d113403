/*
 * Hosted resource file with an id, name and path, whether it loads globally, and its load order.
 */
namespace BiPortal.Models.DTOs
{
    public class HostedResourceFile
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public bool LoadGlobal { get; set; }
        public int LoadOrder { get; set; }
        public int Id { get; set; }
    }
}
