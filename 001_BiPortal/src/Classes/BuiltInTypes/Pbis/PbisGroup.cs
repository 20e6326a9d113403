/*
 * Power BI Report Server group with no resource files or Azure endpoints. Its sub-type list is
 * rebuilt on every read from the current PbisSettings, so a change to the settings shows up on the
 * next read.
 */
using System.Collections.Generic;

namespace BiPortal.Classes.BuiltInTypes.Pbis
{
    public class PbisGroup : IBuiltInAssetGroup
    {
        private PbisSettings PbisSettings { get; set; }

        internal PbisGroup(PbisSettings pbisSettings)
        {
            PbisSettings = pbisSettings;
        }

        public string Type => "Power BI Report Server";
        List<BuiltInResourceFile> IBuiltInAssetGroup.ResourceFiles => new List<BuiltInResourceFile>();
        public List<Models.Entities.AzureEndPoint> AzureEndpoints => new List<Models.Entities.AzureEndPoint>();
        public List<IBuiltInAssetType> SubTypes
        {
            get
            {
                var listOfSubTypes = new List<IBuiltInAssetType>
                {
                    new PbisPaginatedReport(),
                    new PbisMobileReport(),
                    new PbisPbiReport()
                };

                // Excel is appended last and only when EnableExcel is set, so the list holds three
                // entries by default and four with Excel on.
                if (PbisSettings.EnableExcel)
                    listOfSubTypes.Add(new PbisExcelReport());

                return listOfSubTypes;
            }
        }
    }
}
