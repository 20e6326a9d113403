/*
 * Maps a custom configuration list of netCoreSetting elements onto typed objects through
 * System.Configuration. NetCoreSetting exposes four required string attributes, and
 * NetCoreSettingCollection tells the configuration reader which child element name to accept, how
 * to create each element and which attribute keys it. Items are keyed by their title.
 */
using System;
using System.Configuration;

namespace Perspective.WebDeploy.Config
{
    public class NetCoreSetting : ConfigurationElement
    {
        [ConfigurationProperty("title", DefaultValue = "", IsKey = true, IsRequired = true)]
        public string Title => this["title"] as string;

        [ConfigurationProperty("description", DefaultValue = "", IsKey = false, IsRequired = true)]
        public string Description => this["description"] as string;

        [ConfigurationProperty("path", DefaultValue = "", IsKey = false, IsRequired = true)]
        public string Path => this["path"] as string;

        [ConfigurationProperty("default", DefaultValue = "", IsKey = false, IsRequired = true)]
        public string Default => this["default"] as string;
    }

    [ConfigurationCollection(typeof(NetCoreSetting))]
    public class NetCoreSettingCollection : ConfigurationElementCollection
    {
        internal const string PropertyName = "netCoreSetting";

        public override ConfigurationElementCollectionType CollectionType
        {
            // A basic map writes entries as netCoreSetting elements rather than add, remove and
            // clear tags; the Alternate form places inherited entries after local ones.
            get { return ConfigurationElementCollectionType.BasicMapAlternate; }
        }

        protected override string ElementName
        {
            get { return PropertyName; }
        }

        protected override bool IsElementName(string elementName)
        {
            // The comparison ignores case, so an element written as NetCoreSetting is accepted as
            // well.
            return elementName.Equals(PropertyName, StringComparison.InvariantCultureIgnoreCase);
        }

        public override bool IsReadOnly()
        {
            // Returning false lets the collection be changed at run time.
            return false;
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new NetCoreSetting();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            // The title attribute is the key, so lookups and duplicate checks use it.
            return ((NetCoreSetting)element).Title;
        }

        public NetCoreSetting this[int idx] => (NetCoreSetting)BaseGet(idx);
    }
}
