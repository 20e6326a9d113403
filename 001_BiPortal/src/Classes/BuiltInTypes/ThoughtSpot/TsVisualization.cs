/*
 * ThoughtSpot visualization sub-type. Its library always needs a UPN, and it needs an HTTP call
 * only when the shared HttpCallId is above 0 at the moment AssetLibrary is read.
 */
using System.Collections.Generic;

namespace BiPortal.Classes.BuiltInTypes.ThoughtSpot
{
    public class TsVisualization : IBuiltInAssetType
    {
        private TsSettings TsSettings { get; set; }
        internal TsVisualization(TsSettings tsSettings)
        {
            TsSettings = tsSettings;
        }
        public string SubType => "Visualization";
        public BuiltInAssetLibrary AssetLibrary => new BuiltInAssetLibrary("thoughtspot-visualization.es5.min.js", "2.0.1", true, true, new List<int>(), TsSettings.HttpCallId);
        public bool EnableOpenLink => true;
    }
}
