/*
 * Tableau view sub-type; its library embeds and enables open links, with no proxy, UPN or HTTP
 * call needed.
 */
using System.Collections.Generic;

namespace BiPortal.Classes.BuiltInTypes.TabServ
{
    public class TabServView : IBuiltInAssetType
    {
        public string SubType => "View";
        public bool EnableOpenLink => true;

        public BuiltInAssetLibrary AssetLibrary => new BuiltInAssetLibrary("tableau-sso-view.es5.min.js", "2.0.0", true, false, new List<int>(), 0);
    }
}
