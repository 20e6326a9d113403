/*
 * Power BI asset group. It builds four sub-types that all share the one PbiSettings instance, one
 * Azure endpoint pairing the Power BI API with its resource id, and two client script files. Every
 * getter builds a new list on each read, so a caller that changes a returned list does not affect
 * the next read.
 */
using System.Collections.Generic;

namespace BiPortal.Classes.BuiltInTypes.Pbi
{
    public class PbiGroup : IBuiltInAssetGroup
    {
        private PbiSettings PbiSettings { get; set; }

        internal PbiGroup(PbiSettings pbiSettings)
        {
            PbiSettings = pbiSettings;
        }

        public string Type => "Power BI";
        public List<Models.Entities.AzureEndPoint> AzureEndpoints => new List<Models.Entities.AzureEndPoint>
                {
                    new Models.Entities.AzureEndPoint
                    {
                        Endpoint = "https://api.powerbi.com",
                        ResourceId = "https://analysis.windows.net/powerbi/api"
                    }
                };

        public List<IBuiltInAssetType> SubTypes
        {
            get
            {
                return new List<IBuiltInAssetType>
                {
                    new PbiDashboard(PbiSettings),
                    new PbiReport(PbiSettings),
                    new PbiTile(PbiSettings),
                    new PbiQna(PbiSettings)
                };
            }
        }

        /// <summary>
        /// Explicit interface member: ResourceFiles can be reached only through an
        /// IBuiltInAssetGroup reference, not through a PbiGroup variable.
        /// </summary>
        List<BuiltInResourceFile> IBuiltInAssetGroup.ResourceFiles => new List<BuiltInResourceFile>
        {
            new BuiltInResourceFile("powerbi-client.js"),
            new BuiltInResourceFile("powerbi-models.js")
        };
    }
}
