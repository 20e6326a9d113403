// Stands in for IIS's Microsoft.Web.Administration (ServerManager and the site, application and
// configuration members the deploy wizard calls). Plain stand-in: this machine has no IIS, so
// ServerManager lists no sites. A site's web configuration is read from the web.config in the
// physical folder of its root application.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class ServerManager : IDisposable
    {
        public List<Site> Sites { get; } = new List<Site>();

        public void Dispose()
        {
        }
    }

    public sealed class Site
    {
        public string Name { get; set; }
        public List<Application> Applications { get; } = new List<Application>();

        public Configuration GetWebConfiguration()
        {
            var root = Applications.First(x => x.Path == "/").VirtualDirectories.First(x => x.Path == "/");
            return new Configuration(XDocument.Load(Path.Combine(root.PhysicalPath, "web.config")).Root);
        }
    }

    public sealed class Application
    {
        public string Path { get; set; }
        public List<VirtualDirectory> VirtualDirectories { get; } = new List<VirtualDirectory>();
    }

    public sealed class VirtualDirectory
    {
        public string Path { get; set; }
        public string PhysicalPath { get; set; }
    }

    public sealed class Configuration
    {
        private readonly XElement root;

        internal Configuration(XElement root)
        {
            this.root = root;
        }

        public ConfigurationSection GetSection(string sectionPath)
        {
            return new ConfigurationSection(root.Element(sectionPath) ?? new XElement(sectionPath));
        }
    }

    public sealed class ConfigurationSection
    {
        private readonly XElement element;

        internal ConfigurationSection(XElement element)
        {
            this.element = element;
        }

        public IEnumerable<ConfigurationElement> GetCollection()
        {
            return element.Elements("add").Select(x => new ConfigurationElement(x)).ToList();
        }
    }

    public sealed class ConfigurationElement
    {
        private readonly XElement element;

        internal ConfigurationElement(XElement element)
        {
            this.element = element;
        }

        public object GetAttributeValue(string attributeName)
        {
            return (string)element.Attribute(attributeName);
        }
    }
}
