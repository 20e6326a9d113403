/*
 * One month's interaction totals for an asset, with total and unique counts keyed by a year-month
 * id.
 */
namespace BiPortal.Models.DTOs
{
    public class AssetUsageLog
    {
        public int AssetId { get; set; }
        public string AssetName { get; set; }
        public int Interactions { get; set; }
        public int UniqueInteractions { get; set; }
        public int YearMonthId { get; set; }
    }
}
