/*
 * Tableau Server group offering view and workbook sub-types, with no resource files or Azure
 * endpoints. It takes no settings, and each read returns a fresh list.
 */
using System.Collections.Generic;

namespace BiPortal.Classes.BuiltInTypes.TabServ
{

    public class TabServGroup : IBuiltInAssetGroup
    {
        public string Type => "Tableau Server";
        public List<BuiltInResourceFile> ResourceFiles => new List<BuiltInResourceFile>();
        public List<Models.Entities.AzureEndPoint> AzureEndpoints => new List<Models.Entities.AzureEndPoint>();

        public List<IBuiltInAssetType> SubTypes
        {
            get
            {
                return new List<IBuiltInAssetType>
                {
                    new TabServView(),
                    new TabServWorkbook()
                };
            }
        }
    }
}
