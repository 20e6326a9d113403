/*
 * String identifiers for kinds of items, reachable only within the assembly. Most share a member
 * name with AssetTypes, though the values often differ from the labels there. Agnostic has no
 * counterpart in AssetTypes.
 */
namespace BiPortal.Classes.Connectors.SapBI
{
    public class SapApiTypes
    {
        internal const string AnalysisApplication = "AAD.AnalysisApplication";
        internal const string Agnostic = "Agnostic";
        internal const string InformationSpace = "DataDiscovery";
        internal const string ExplorationViewSet = "DataDiscoveryAlbum";
        internal const string Excel = "Excel";
        internal const string Flash = "Flash";
        internal const string LumiraDocument = "VISILums";
        internal const string WebIntelligence = "Webi";
        internal const string Word = "Word";
        internal const string Dashboards = "XL.XcelsiusEnterprise";
    }
}
