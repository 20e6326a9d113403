/*
 * Reporting Services group offering paginated and mobile report sub-types, with no resource files
 * or Azure endpoints. It takes no settings object, so its sub-types never vary. Each read returns
 * a newly built list.
 */
using System.Collections.Generic;

namespace BiPortal.Classes.BuiltInTypes.Ssrs
{
    public class SsrsGroup : IBuiltInAssetGroup
    {
        public string Type => "SQL Server Reporting Services";
        public List<BuiltInResourceFile> ResourceFiles => new List<BuiltInResourceFile>();
        public List<Models.Entities.AzureEndPoint> AzureEndpoints => new List<Models.Entities.AzureEndPoint>();

        public List<IBuiltInAssetType> SubTypes
        {
            get
            {
                return new List<IBuiltInAssetType>
                {
                    new SsrsPaginatedReport(),
                    new SsrsMobileReport()
                };
            }
        }
    }
}
