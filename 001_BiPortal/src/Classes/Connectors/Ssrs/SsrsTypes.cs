/*
 * Catalog type names that LoadItems keeps, plus the file extensions that decide which resources
 * are kept and whether they are typed as Power BI or Excel.
 */
using System.Collections.Generic;

namespace BiPortal.Classes.Connectors.Ssrs
{
    internal class SsrsTypes
    {
        internal const string DataSource = "DataSource";
        internal const string Report = "Report";
        internal const string MobileReport = "MobileReport";
        internal const string Resource = "Resource";
        internal const string ExcelWorkbook = "ExcelWorkbook";
        /// <summary>
        /// Matched as a substring of the lowercased item name, not as a strict file suffix.
        /// </summary>
        internal const string XlsxExtension = ".xlsx";
        internal const string PbixExtension = ".pbix";

        internal static List<string> TypeList { get; } = new List<string>
        {
            DataSource,
            Report,
            MobileReport,
            Resource,
            ExcelWorkbook
        };
    }
}
