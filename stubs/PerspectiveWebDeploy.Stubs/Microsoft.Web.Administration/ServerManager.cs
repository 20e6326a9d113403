// Stands in for IIS's Microsoft.Web.Administration (ServerManager and the site, application and
// configuration members the deploy wizard calls). Plain stand-in: this machine has no IIS, so
// ServerManager lists no sites and nothing of a site is ever reached.
using System;
using System.Collections.Generic;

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
        public string Name { get; }
        public List<Application> Applications { get; } = new List<Application>();

        public Configuration GetWebConfiguration()
        {
            throw new NotSupportedException("IIS is not on this machine.");
        }
    }

    public sealed class Application
    {
        public string Path { get; }
        public List<VirtualDirectory> VirtualDirectories { get; } = new List<VirtualDirectory>();
    }

    public sealed class VirtualDirectory
    {
        public string Path { get; }
        public string PhysicalPath { get; }
    }

    public sealed class Configuration
    {
        public ConfigurationSection GetSection(string sectionPath)
        {
            throw new NotSupportedException("IIS is not on this machine.");
        }
    }

    public sealed class ConfigurationSection
    {
        public IEnumerable<ConfigurationElement> GetCollection()
        {
            throw new NotSupportedException("IIS is not on this machine.");
        }
    }

    public sealed class ConfigurationElement
    {
        public object GetAttributeValue(string attributeName)
        {
            throw new NotSupportedException("IIS is not on this machine.");
        }
    }
}
