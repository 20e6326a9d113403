/*
 * Holds an entity type id, a custom attribute type id and a SearchValue string.
 */
namespace BiPortal.Models.DTOs
{
    public class CustomAttributeSlicer
    {
        public int EntityTypeId { get; set; }
        public int CustomAttributeTypeId { get; set; }
        public string SearchValue { get; set; }
    }
}
