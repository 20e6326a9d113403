/*
 * Power BI report asset type that branches on PbiSettings.IsProUsers each time a property is read.
 * Pro users get open links and the uod report script with an empty proxy list. Other users get no
 * open link and the aod report script, with the fourth flag true and the configured OAuthProxyIds
 * passed through.
 */
using System.Collections.Generic;

namespace BiPortal.Classes.BuiltInTypes.Pbi
{
    public class PbiReport : IBuiltInAssetType
    {
        private PbiSettings PbiSettings { get; set; }

        internal PbiReport(PbiSettings pbiSettings)
        {
            PbiSettings = pbiSettings;
        }

        public string SubType => @"Report";
        public bool EnableOpenLink => PbiSettings.IsProUsers;
        
        public BuiltInAssetLibrary AssetLibrary
        {
            get
            {
                if (PbiSettings.IsProUsers)
                    return new BuiltInAssetLibrary("pbi-uod-report.es5.min.js", "2.0.0",  true, false, new List<int>());
                
                return new BuiltInAssetLibrary("pbi-aod-report.es5.min.js", "2.0.0",  true, true, PbiSettings.OAuthProxyIds);
            }
        }
    }
}
