/*
 * Power BI tile asset type that follows the same rule as the dashboard and report types, reading
 * PbiSettings.IsProUsers on every access. Pro users get open links and the uod tile script with no
 * proxies. Other users get the aod tile script with the fourth flag true and the configured
 * OAuthProxyIds.
 */
using System.Collections.Generic;

namespace BiPortal.Classes.BuiltInTypes.Pbi
{
    public class PbiTile : IBuiltInAssetType
    {
        private PbiSettings PbiSettings { get; set; }

        internal PbiTile(PbiSettings pbiSettings)
        {
            PbiSettings = pbiSettings;
        }

        public string SubType => @"Tile";
        public bool EnableOpenLink => PbiSettings.IsProUsers;

        public BuiltInAssetLibrary AssetLibrary
        {
            get
            {
                if (PbiSettings.IsProUsers)
                    return new BuiltInAssetLibrary("pbi-uod-tile.es5.min.js", "2.0.0",  true, false, new List<int>());
                
                return new BuiltInAssetLibrary("pbi-aod-tile.es5.min.js", "2.0.0",  true, true, PbiSettings.OAuthProxyIds);
            }
        }
    }
}
