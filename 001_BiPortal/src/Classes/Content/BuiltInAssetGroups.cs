/*
 * Holds the display names of the built-in BI platform groups as internal string constants, each
 * value a fixed human-readable label.
 */
namespace BiPortal.Classes.Content
{
    public class BuiltInAssetGroups
    {
        internal const string Ssrs = "SQL Server Reporting Services";
        internal const string PbiServer = "Power BI Report Server";
        internal const string PowerBi = "Power BI";
        internal const string ThoughtSpot = "ThoughtSpot";
        internal const string TableauServer = "Tableau Server";
        internal const string Evrilia = "Evrilia";
        internal const string SAPBusinessObjectsBI = "SAP BusinessObjects BI";
    }
}
