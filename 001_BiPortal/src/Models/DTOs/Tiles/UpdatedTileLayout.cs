/*
 * Edited tile layout: an id, plus its name, audiences, delegation and layout data, all kept as
 * strings.
 */
namespace BiPortal.Models.DTOs.Tiles
{
    public class UpdatedTileLayout
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Audiences { get; set; }
        public string Delegation { get; set; }
        public string Data { get; set; }
    }
}
