/*
 * Gives typed access to netCoreSettingsSection and lazily enumerates its non-null entries. Each
 * property reads the section again from ConfigurationManager on access; a missing section casts to
 * null, so CollectionElement then throws NullReferenceException.
 */
using System.Collections;
using System.Collections.Generic;
using System.Configuration;

namespace Perspective.WebDeploy.Config
{
    public class NetCoreSettings
    {
        public NetCoreSettingsSection NetCoreSettingsSection => (NetCoreSettingsSection)ConfigurationManager.GetSection("netCoreSettingsSection");

        public NetCoreSettingCollection CollectionElement => this.NetCoreSettingsSection.NetCoreSettingsElement;

        public IEnumerable<NetCoreSetting> ItemElements
        {
            get
            {
                foreach (NetCoreSetting element in CollectionElement)
                {
                    if (element != null)
                    {
                        yield return element;
                    }
                }
            }
        }
    }
}
