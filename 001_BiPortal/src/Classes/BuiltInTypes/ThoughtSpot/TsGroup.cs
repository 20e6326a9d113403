/*
 * ThoughtSpot group that passes one shared TsSettings to its pinboard, visualization and app part
 * sub-types. Because the settings object is shared by reference, changing HttpCallId affects the
 * library of every sub-type. The group offers no resource files or Azure endpoints, and its list
 * is rebuilt on each read.
 */
using System.Collections.Generic;

namespace BiPortal.Classes.BuiltInTypes.ThoughtSpot
{
    public class TsGroup : IBuiltInAssetGroup
    {
        private TsSettings TsSettings { get; set; }
        internal TsGroup(TsSettings tsSettings)
        {
            TsSettings = tsSettings;
        }
        public string Type => "ThoughtSpot";
        public List<BuiltInResourceFile> ResourceFiles => new List<BuiltInResourceFile>();
        public List<Models.Entities.AzureEndPoint> AzureEndpoints => new List<Models.Entities.AzureEndPoint>();

        public List<IBuiltInAssetType> SubTypes
        {
            get
            {
                var listOfSubTypes = new List<IBuiltInAssetType>
                {
                    new TsPinboard(TsSettings),
                    new TsVisualization(TsSettings),
                    new TsAppPart(TsSettings)
                };
                return listOfSubTypes;
            }
        }
    }
}
