/*
 * Reads the live IIS configuration on this machine to list site names and to fill deploy
 * parameters with a site's current values. SetExistingParamValues is the entry point. It collects
 * appSettings and connection strings from the site's web.config. For .NET Core builds it fills
 * NetCore parameters from appsettings.json in the site root. Then it copies web.config values onto
 * parameters whose Name matches a key. Each lookup opens and disposes its own ServerManager.
 */
using Microsoft.Web.Administration;
using Newtonsoft.Json.Linq;
using Perspective.WebDeploy.Classes;
using Perspective.WebDeploy.Params;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Perspective.WebDeploy.NetworkContexts
{
    internal class IisContext : SafeDictionaryAdder
    {
        internal string[] GetMachinesSiteNames()
        {
            string[] output = null;
            using (ServerManager serverManager = new ServerManager())
            {
                // The names are copied into an array before the ServerManager is disposed.
                output = serverManager.Sites.Select(site => site.Name).ToArray();
            }

            return output;
        }

        private List<KeyValue> GetSitesFilteredWebConfig(string siteName)
        {
            List<KeyValue> output = new List<KeyValue>();

            using (ServerManager serverManager = new ServerManager())
            {
                var foundSite = serverManager.Sites.Where(site => site.Name == siteName)
                                                 .FirstOrDefault();
                // The site name match is exact and case-sensitive.
                var siteConfiguration = foundSite.GetWebConfiguration();
                var appSettingsSection = siteConfiguration.GetSection("appSettings");
                var appSettings = appSettingsSection.GetCollection();
                var connectionStringsSection = siteConfiguration.GetSection("connectionStrings");
                var connectionStrings = connectionStringsSection.GetCollection();

                // App settings are added before connection strings, so a name found in both ends
                // with the connection string value, because the later entry is applied last in
                // SetExistingParamValues.
                output.AddRange(appSettings.Select(x => new KeyValue
                {
                    Key = x.GetAttributeValue("key").ToString(),
                    Value = x.GetAttributeValue("value").ToString()
                }));

                output.AddRange(connectionStrings.Select(x => new KeyValue
                {
                    Key = x.GetAttributeValue("name").ToString(),
                    Value = x.GetAttributeValue("connectionString").ToString()
                }));
            }

            return output;
        }

        private List<KeyValue> GetAppSettingsJson(string siteName, List<WorkingParameter> workingParameters)
        {
            List<KeyValue> output = new List<KeyValue>();

            using (ServerManager serverManager = new ServerManager())
            {
                var foundSite = serverManager.Sites.Where(site => site.Name == siteName)    //find site
                                             .FirstOrDefault();
                var foundApplication = foundSite.Applications.Where(x => x.Path == "/")    //find root app
                                                             .FirstOrDefault();
                if (foundApplication == null)
                {
                    ExceptionPrinter.PrintAndMaybeCrash("Target site has no applications configured, or application does not reside under root path.", true);
                }

                var foundVirtualDirectory = foundApplication.VirtualDirectories.Where(x => x.Path == "/").FirstOrDefault();

                if (foundVirtualDirectory == null)
                {
                    ExceptionPrinter.PrintAndMaybeCrash("Target site has no virtual directories configured, or virtual directory does not reside under root path.", true);
                }

                string appSettingsFileContents = string.Empty;
                // The file is looked for only in the physical folder of the root virtual directory
                // of the root application. A missing or empty file leaves NetCore parameter values
                // untouched.
                if (File.Exists(foundVirtualDirectory.PhysicalPath + "\\appsettings.json"))
                {
                    appSettingsFileContents = File.ReadAllText(foundVirtualDirectory.PhysicalPath + "\\appsettings.json");
                }

                if (appSettingsFileContents.Length == 0)
                {
                    return output;
                }
                JObject json = JObject.Parse(appSettingsFileContents);

                foreach (var workingParam in workingParameters.Where(x => x.ParamType == SyncParams.ParamType.NetCoreParam))
                {
                    // Path is a Json.NET SelectToken path. When no token matches, the cast gives
                    // null, and the parameter's default is replaced by null.
                    workingParam.Value = (string)json.SelectToken(workingParam.Path);   //assigns current appsettings.json value
                }

                return output;
            }
        }

        internal void SetExistingParamValues(string siteName, List<WorkingParameter> workingParameters)
        {
            List<KeyValue> currentParams = GetSitesFilteredWebConfig(siteName);
                
            // The appsettings.json pass runs before the web.config loop, so a web.config key with
            // the same Name overrides a value read from JSON.
            if (Config.AppConfig.NetVersion == Config.NetVersion.Core)
            {
                GetAppSettingsJson(siteName, workingParameters);
            }

            foreach (KeyValue currentParam in currentParams)
            {
                // Matching uses the stripped Name, so a package parameter named MyDb-Web.config
                // Connection String takes the connectionStrings entry named MyDb. Only the first
                // parameter with that name is updated.
                WorkingParameter foundParam = workingParameters.Where(x => x.Name == currentParam.Key)
                                                               .FirstOrDefault();
                if ((foundParam) != null)
                {
                    foundParam.Value = currentParam.Value;
                }
            }
        }
    }
}
