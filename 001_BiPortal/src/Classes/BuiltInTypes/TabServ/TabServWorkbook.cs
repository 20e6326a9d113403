/*
 * Tableau workbook sub-type; its library embeds and enables open links, and needs no proxy, UPN or
 * HTTP call.
 */
using System.Collections.Generic;

namespace BiPortal.Classes.BuiltInTypes.TabServ
{
    public class TabServWorkbook : IBuiltInAssetType
    {
        public string SubType => "Workbook";
        public bool EnableOpenLink => true;

        public BuiltInAssetLibrary AssetLibrary => new BuiltInAssetLibrary("tableau-sso-workbook.es5.min.js", "2.0.0", true, false, new List<int>(), 0);
    }
}
