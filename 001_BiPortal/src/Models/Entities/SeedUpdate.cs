/*
 * Stores one seed update record, identified by its StoryId text.
 */
namespace BiPortal.Models.Entities
{
    public class SeedUpdate
    {
        public int Id { get; set; }
        public string StoryId { get; set; }
    }
}
