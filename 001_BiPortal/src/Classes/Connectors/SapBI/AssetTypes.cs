/*
 * String labels for kinds of items, one constant each, reachable only within the assembly. Most
 * share a member name with SapApiTypes; SapBI has no counterpart there.
 */
namespace BiPortal.Classes.Connectors.SapBI
{
    public class AssetTypes
    {
        internal const string SapBI = "SAP BusinessObjects BI";
        internal const string AnalysisApplication = "Analysis Application";
        internal const string InformationSpace = "Information Space";
        internal const string ExplorationViewSet = "Exploration View Set";
        internal const string Excel = "Excel";
        internal const string Flash = "Flash";
        internal const string LumiraDocument = "Lumira Document";
        internal const string WebIntelligence = "Web Intelligence";
        internal const string Word = "Word";
        internal const string Dashboards = "Dashboard";
    }
}
