/*
 * Carries one custom attribute value for the API: its attribute type id, Value, entity id and a
 * TempId.
 */
namespace BiPortal.Models.DTOs
{
    public class ApiCustomAttributeDto
    {
        public int Id { get; set; }
        public int CustomAttributeTypeId { get; set; }
        public string Value { get; set; }
        public int EntityId { get; set; }

        public int TempId { get; set; }
    }
}
