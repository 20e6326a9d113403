/*
 * Pairs an item id with an Order value that gives its position.
 */
namespace BiPortal.Models.DTOs
{
    public class ItemOrder
    {
        public int Id { get; set; }
        public int Order { get; set; }
    }
}
