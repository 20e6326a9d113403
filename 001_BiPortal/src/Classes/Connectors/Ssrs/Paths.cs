/*
 * URL fragments that the connector appends to the configured web service and portal addresses.
 * Sql2016ResourcePath takes the catalog item ID through string.Format.
 */
namespace BiPortal.Classes.Connectors.Ssrs
{
    internal class Paths
    {
        internal const string RelativeSoapUrl = "/ReportService2010.asmx?wsdl";
        internal const string Sql2016ReportPath = "/report";
        internal const string Sql2016MobileReportPath = "/mobilereport";
        internal const string Sql20122014ReportPath = "/Pages/Report.aspx?ItemPath=";
        internal const string Sql2016ResourcePath = "/api/v1.0/CatalogItems({0})/Model.Resource/Content/$value";
    }
}
