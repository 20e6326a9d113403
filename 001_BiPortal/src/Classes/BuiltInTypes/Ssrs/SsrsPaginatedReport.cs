/*
 * Reporting Services paginated report sub-type; its library embeds with no proxy, UPN or HTTP
 * call, and it enables open links.
 */
using System.Collections.Generic;

namespace BiPortal.Classes.BuiltInTypes.Ssrs
{
    public class SsrsPaginatedReport : IBuiltInAssetType
    {
        public string SubType => "Paginated Report";
        public BuiltInAssetLibrary AssetLibrary => new BuiltInAssetLibrary("ssrs-paginated-report.es5.min.js", "2.0.0", true, false, new List<int>(), 0);
        public bool EnableOpenLink => true;
    }
}
