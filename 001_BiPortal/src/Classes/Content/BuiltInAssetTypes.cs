/*
 * Holds the labels of built-in asset kinds as internal string constants. The class has no access
 * modifier, so C# makes it internal to this assembly.
 */
namespace BiPortal.Classes.Content
{
    class BuiltInAssetTypes
    {
        internal const string PaginatedReport = "Paginated Report";
        internal const string MobileReport = "Mobile Report";
        internal const string PbiReport = "Power BI Report";
        /// <summary>
        /// Report is the generic label, separate from the platform-specific PbiReport and
        /// PaginatedReport values.
        /// </summary>
        internal const string Report = "Report";
        internal const string Dashboard = "Dashboard";
        internal const string Tile = "Tile";
        internal const string Excel = "Excel";
        internal const string Qna = "Q&A";
        internal const string Pinboard = "Pinboard";
        internal const string Visualization = "Visualization";
        internal const string AppPart = "App Part";
        internal const string View = "View";
        internal const string Workbook = "Workbook";
        internal const string Portal = "Portal";
    }
}
