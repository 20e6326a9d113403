/*
 * Excel sub-type for the report server group; its library embeds and enables the open link, with
 * no proxy, UPN or HTTP call.
 */
using System.Collections.Generic;

namespace BiPortal.Classes.BuiltInTypes.Pbis
{
    public class PbisExcelReport : IBuiltInAssetType
    {
        public string SubType => "Excel";
        public bool SupportsEmbedding => true;
        public bool EnableOpenLink => true;
        public BuiltInAssetLibrary AssetLibrary => new BuiltInAssetLibrary("pbis-excel-report.es5.min.js", "2.0.0", true, false, new List<int>(), 0);
    }
}
