/*
 * Power BI report sub-type hosted on the report server; it embeds and opens links, and its library
 * needs no proxy, UPN or HTTP call.
 */
using System.Collections.Generic;

namespace BiPortal.Classes.BuiltInTypes.Pbis
{
    public class PbisPbiReport : IBuiltInAssetType
    {
        public string SubType => "Power BI Report";
        public bool SupportsEmbedding => true;
        public bool EnableOpenLink => true;
        public BuiltInAssetLibrary AssetLibrary => new BuiltInAssetLibrary("pbis-pbi-report.es5.min.js", "2.0.0", true, false, new List<int>(), 0);
    }
}
