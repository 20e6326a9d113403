/*
 * ThoughtSpot pinboard sub-type. Its library needs a UPN, and it needs an HTTP call only when the
 * shared HttpCallId, read at each fetch, is positive.
 */
using System.Collections.Generic;

namespace BiPortal.Classes.BuiltInTypes.ThoughtSpot
{
    public class TsPinboard : IBuiltInAssetType
    {
        private TsSettings TsSettings { get; set; }
        internal TsPinboard(TsSettings tsSettings)
        {
            TsSettings = tsSettings;
        }
        public string SubType => "Pinboard";
        public BuiltInAssetLibrary AssetLibrary => new BuiltInAssetLibrary("thoughtspot-pinboard.es5.min.js", "2.0.1", true, true, new List<int>(), TsSettings.HttpCallId);
        public bool EnableOpenLink => true;
    }
}
