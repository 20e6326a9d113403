/*
 * Stores one named text value for the system instance.
 */
namespace BiPortal.Models.Entities
{
    public class SystemInstance
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
