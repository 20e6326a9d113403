/*
 * Describes a tile image; unless set, Type is "f", Size is 1 and Path is empty.
 */
namespace BiPortal.Models.DTOs
{
    public class TileImageData
    {
        public string Name { get; set; }
        public string Type { get; set; } = "f";
        public int Size { get; set; } = 1;
        public string Path { get; set; } = "";
    }
}
