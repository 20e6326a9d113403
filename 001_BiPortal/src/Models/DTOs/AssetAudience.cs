/*
 * Links a BI asset id to one term and its term set, with the audiences held as one string.
 */
namespace BiPortal.Models.DTOs
{
    public class AssetAudience
    {
        public int BIAssetId { get; set; }
        public int TermSetId { get; set; }
        public string TermSetName { get; set; }
        public int TermId { get; set; }
        public string TermName { get; set; }
        public string Audiences { get; set; }
    }
}
