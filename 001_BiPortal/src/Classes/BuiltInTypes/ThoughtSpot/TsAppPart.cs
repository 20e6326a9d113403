/*
 * ThoughtSpot app part sub-type. Its library needs a UPN, and it needs an HTTP call only when the
 * shared HttpCallId, read each time AssetLibrary is fetched, is above 0.
 */
using System.Collections.Generic;

namespace BiPortal.Classes.BuiltInTypes.ThoughtSpot
{
    public class TsAppPart : IBuiltInAssetType
    {
        private TsSettings TsSettings { get; set; }
        internal TsAppPart(TsSettings tsSettings)
        {
            TsSettings = tsSettings;
        }
        public string SubType => "App Part";
        public BuiltInAssetLibrary AssetLibrary => new BuiltInAssetLibrary("thoughtspot-app-part.es5.min.js", "2.0.1", true, true, new List<int>(), TsSettings.HttpCallId);
        public bool EnableOpenLink => true;
    }
}
