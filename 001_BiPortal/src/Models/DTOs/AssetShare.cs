/*
 * Names an item by id and lists its share recipients in one string.
 */
namespace BiPortal.Models.DTOs
{
    public class AssetShare
    {
        public int Id { get; set; }
        public string Recipients { get; set; }
    }
}
