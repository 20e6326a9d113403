/*
 * Names the platforms and kinds of asset that the report-server connector passes in pairs to
 * GetAssetTypeId, such as Ssas with Cube. Ssrs also names the connector to its base class.
 */
namespace BiPortal.Classes.Connectors.Ssrs
{
    public class AssetTypes
    {
        internal const string Ssrs = "SQL Server Reporting Services";
        internal const string Ssas = "SQL Server Analysis Services";
        internal const string Sql = "SQL Server";
        internal const string PowerBI = "Power BI";
        internal const string PaginatedReport = "Paginated Report";
        internal const string MobileReport = "Mobile Report";
        internal const string Cube = "Cube";
        internal const string Database = "Database";
        internal const string Desktop = "Desktop";
        internal const string Excel = "Excel";
    }
}
