/*
 * Holds an asset's id and name with its terms and usage as strings; only code in the same assembly
 * can construct it.
 */
namespace BiPortal.Models.DTOs
{
    public class AssetCardUsage
    {
        public int AssetId { get; set; }
        public string Name { get; set; }
        public string Terms { get; set; }
        public string Usage { get; set; }

        internal AssetCardUsage()
        {
        }
    }
}
