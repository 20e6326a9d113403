/*
 * Paginated report sub-type for the report server group; its library embeds with no proxy, UPN or
 * HTTP call, and it enables open links.
 */
using System.Collections.Generic;

namespace BiPortal.Classes.BuiltInTypes.Pbis
{
    public class PbisPaginatedReport : IBuiltInAssetType
    {
        public string SubType => "Paginated Report";
        public bool SupportsEmbedding => true;
        public bool EnableOpenLink => true;
        public BuiltInAssetLibrary AssetLibrary => new BuiltInAssetLibrary("pbis-paginated-report.es5.min.js", "2.0.0", true, false, new List<int>(), 0);
    }
}
