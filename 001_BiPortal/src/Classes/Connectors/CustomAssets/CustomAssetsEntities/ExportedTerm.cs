/*
 * A portal term copied into ExportedTerms, holding the term's Id, ParentId, display name and term
 * set name, while Id is this table's own key.
 */
namespace BiPortal.Classes.Connectors.CustomAssets.CustomAssetsEntities
{
    public class ExportedTerm
    {
        public int Id { get; set; }
        public int ExportedTermId { get; set; }
        public int? ExportedTermParentId { get; set; }
        public string ExportedTermName { get; set; }
        public string ExportedTermSetName { get; set; }
    }
}
