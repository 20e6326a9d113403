/*
 * Mobile report sub-type for the report server group; it embeds, opens links, and its library
 * needs no proxy, UPN or HTTP call.
 */
using System.Collections.Generic;

namespace BiPortal.Classes.BuiltInTypes.Pbis
{
    public class PbisMobileReport : IBuiltInAssetType
    {
        public string SubType => "Mobile Report";
        public bool SupportsEmbedding => true;
        public bool EnableOpenLink => true;
        public BuiltInAssetLibrary AssetLibrary => new BuiltInAssetLibrary("pbis-mobile-report.es5.min.js", "2.0.0", true, false, new List<int>(), 0);
    }
}
