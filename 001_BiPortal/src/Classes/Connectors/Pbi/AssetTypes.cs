/*
 * Display-name strings for the Power BI platform and its asset kinds, kept as compile-time
 * constants instead of repeated literals.
 */
namespace BiPortal.Classes.Connectors.Pbi
{
    public class AssetTypes
    {
        internal const string PowerBI = "Power BI";
        internal const string Dashboard = "Dashboard";
        internal const string Report = "Report";
        internal const string Tile = "Tile";
        internal const string Dataset = "Dataset";
        internal const string QnA = "Q&A";
        internal const string UsageModel = "Dashboard Usage Metrics Model";
    }
}
