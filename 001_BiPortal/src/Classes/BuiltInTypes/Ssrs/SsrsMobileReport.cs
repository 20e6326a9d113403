/*
 * Reporting Services mobile report sub-type; its library embeds and opens links, with no proxy,
 * UPN or HTTP call required.
 */
using System.Collections.Generic;

namespace BiPortal.Classes.BuiltInTypes.Ssrs
{
    public class SsrsMobileReport : IBuiltInAssetType
    {
        public string SubType => "Mobile Report";
        public bool EnableOpenLink => true;
        public BuiltInAssetLibrary AssetLibrary => new BuiltInAssetLibrary("ssrs-mobile-report.es5.min.js", "2.0.0", true, false, new List<int>(), 0);
    }
}
