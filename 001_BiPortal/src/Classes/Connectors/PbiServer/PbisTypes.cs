/*
 * Holds the catalog type names and file extensions that the report server connector recognises.
 */
using System.Collections.Generic;

namespace BiPortal.Classes.Connectors.PbiServer
{
    internal class PbisTypes
    {
        internal const string DataSource = "DataSource";
        internal const string Report = "Report";
        internal const string MobileReport = "MobileReport";
        internal const string Resource = "Resource";
        internal const string PowerBIReport = "PowerBIReport";
        internal const string ExcelWorkbook = "ExcelWorkbook";
        /// <summary>
        /// Extensions are lowercase because callers lowercase item names before matching.
        /// </summary>
        internal const string XlsxExtension = ".xlsx";
        internal const string PbixExtension = ".pbix";

        /// <summary>
        /// Catalog items whose type is not in this list are dropped before syncing.
        /// </summary>
        internal static List<string> TypeList { get; } = new List<string>()
        {
            DataSource, Report, MobileReport, Resource, PowerBIReport, ExcelWorkbook
        };
    }
}
