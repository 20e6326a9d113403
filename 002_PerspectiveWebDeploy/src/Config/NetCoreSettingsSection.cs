/*
 * Defines the configuration section whose netCoreSettings child holds the NetCoreSettingCollection
 * that NetCoreSettings reads.
 */
using System.Configuration;

namespace Perspective.WebDeploy.Config
{
    public class NetCoreSettingsSection : ConfigurationSection
    {
        [ConfigurationProperty("netCoreSettings")]
        public NetCoreSettingCollection NetCoreSettingsElement
        {
            get { return (NetCoreSettingCollection)this["netCoreSettings"]; }
            set { this["netCoreSettings"] = value; }
        }
    }
}
