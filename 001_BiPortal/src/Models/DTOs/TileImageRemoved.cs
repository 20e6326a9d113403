/*
 * Result of removing a tile image, giving what was deleted as text.
 */
namespace BiPortal.Models.DTOs
{
    public class TileImageRemoved
    {
        public string Deleted { get; set; }
    }
}
