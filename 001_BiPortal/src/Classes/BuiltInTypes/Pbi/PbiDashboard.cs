/*
 * Power BI dashboard asset type whose open-link flag and asset library both follow the shared
 * PbiSettings.IsProUsers flag, read again on every access. Pro users get the uod dashboard script
 * with an empty proxy list and the fourth flag false. Other users get the aod script with that
 * flag true and the configured OAuthProxyIds.
 */
using System.Collections.Generic;

namespace BiPortal.Classes.BuiltInTypes.Pbi
{
    public class PbiDashboard : IBuiltInAssetType
    {
        private PbiSettings PbiSettings { get; set; }

        internal PbiDashboard(PbiSettings pbiSettings)
        {
            PbiSettings = pbiSettings;
        }

        public string SubType => @"Dashboard";
        public bool EnableOpenLink => PbiSettings.IsProUsers;

        public BuiltInAssetLibrary AssetLibrary
        {
            get
            {
                if (PbiSettings.IsProUsers)
                    return new BuiltInAssetLibrary("pbi-uod-dashboard.es5.min.js", "2.0.0",  true, false, new List<int>(), 0);

                return new BuiltInAssetLibrary("pbi-aod-dashboard.es5.min.js", "2.0.0",  true, true, PbiSettings.OAuthProxyIds, 0);
            }
        }
    }
}
