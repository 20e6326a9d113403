/*
 * Supplies a default card layout, a JSON array with a Header block followed by a Usage block, and
 * assigns it to asset types.
 */
using BiPortal.Models.Entities;

namespace BiPortal.Classes.Utils
{
    public static class AssetCardLayouts
    {
        public const string LAYOUT_DEFAULT = @"[
    {
        ""type"": ""Header"",
        ""props"": {}
    },
    {
        ""type"": ""Usage"",
        ""props"": {}
    }
]";


        public static BIAssetType ApplyDefaultLayout(BIAssetType bIAssetType)
        {
            // Any existing layout is overwritten, and the same instance is returned.
            bIAssetType.CardLayout = LAYOUT_DEFAULT;

            return bIAssetType;
        }

    }
}
