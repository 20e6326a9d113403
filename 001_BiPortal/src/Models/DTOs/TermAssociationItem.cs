/*
 * A linked item's id, its parent's id and a name-or-description label.
 */
namespace BiPortal.Models.DTOs
{
    public class TermAssociationItem
    {
        public int Id { get; set; }
        public int ParentId { get; set; }
        public string NameOrDescription { get; set; }
    }
}
