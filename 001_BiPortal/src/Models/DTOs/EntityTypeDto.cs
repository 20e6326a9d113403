/*
 * Describes an entity type by id, type and subtype text, and its icon and icon color.
 */
namespace BiPortal.Models.DTOs
{
    public class EntityTypeDto
    {
        public int Id { get; set; }
        public string Type { get; set; }
        public string SubType { get; set; }
        public string Icon { get; set; }
        public string IconColor { get; set; }
    }
}
