/*
 * Collects the settings a deployed site already has and copies them onto deployment parameters.
 * SetExistingParamValues drives the flow. It reads appSettings and connection strings from the
 * site's downloaded Web.config. It also takes the profile's database entries plus the key/value
 * map from the site's settings endpoint, then matches each parameter by name against both lists.
 * Both requests go over HTTPS to the profile's publish host, with credentials built by
 * GetFormattedCredential.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using Newtonsoft.Json;
using Perspective.WebDeploy.FileWrappers;
using Perspective.WebDeploy.Classes;
using Perspective.WebDeploy.Params;
using Perspective.WebDeploy.SelectionOptions;

namespace Perspective.WebDeploy.NetworkContexts {
    internal class AzureContext : SafeDictionaryAdder{
        /// <summary>
        /// Captured once at construction, so the Web.config download is always staged in this
        /// folder even if the working directory changes later.
        /// </summary>
        private readonly string currentDirectory;
        private const string sslPrefix = "https://";
        internal AzureContext() {
            this.currentDirectory = Directory.GetCurrentDirectory();
        }

        internal List<KeyValue> GetSitesSpecificAppSettings(AzureProfileReader azureProfile) {
            var siteUrl = sslPrefix + azureProfile.PublishUrl;

            var response = string.Empty;
            using (var webClient = new WebClient()) {
                webClient.Credentials = GetFormattedCredential(siteUrl, azureProfile.Username, azureProfile.Password);
                response = webClient.DownloadString(siteUrl + "/api/settings");
            }
            var modelAppSettings = JsonConvert.DeserializeObject<Dictionary<string, string>>(response);

            var containerList = new List<KeyValue>();
            // Database entries go ahead of the endpoint's settings, so for a shared key the
            // first-match lookup in SetExistingParamValues sees the database entry.
            containerList.AddRange(azureProfile.DatabaseEntries);
            containerList.AddRange(
                modelAppSettings.Select(
                    x =>
                        new KeyValue {
                            Key = x.Key,
                            Value = x.Value
                        }));
            return containerList;
        }

        /// <summary>
        /// Flattens Web.config into key/value pairs: appSettings add elements keyed by their key
        /// attribute, then connectionStrings add elements keyed by name with the connection string
        /// as value.
        /// </summary>
        internal List<KeyValue> GetSitesFilteredWebConfig(AzureProfileReader azureProfile) {
            var site = GetSitesWebConfig(
                azureProfile.PublishUrl,
                azureProfile.Username,
                azureProfile.Password);
            var containerList = site.SelectNodes(WebConfigLabels.AppSettingsPath)
                                            .OfType<XmlNode>()
                                            .Select(
                                                x =>
                                                new KeyValue {
                                                    Key = x.Attributes[WebConfigLabels.Key].Value,
                                                    Value =
                                                    x.Attributes.GetNamedItem(WebConfigLabels.Value) == null
                                                        ? null
                                                        : x.Attributes[WebConfigLabels.Value].Value
                                                })
                                            .ToList();
            // Appended after app settings, so a name used in both sections resolves to the app
            // setting under first-match lookup.
            containerList.AddRange(site.SelectNodes(WebConfigLabels.ConnectionStringsPath)
                                        .OfType<XmlNode>()
                                          .Select(
                                              x =>
                                              new KeyValue {
                                                  Key = x.Attributes[WebConfigLabels.Name].Value,
                                                  Value = x.Attributes[WebConfigLabels.ConnectionString].Value
                                              })
                                        .ToList());
            return containerList;
        }

        private NetworkCredential GetFormattedCredential(string formattedAddress, string userName, string passWord) {
            var formattedCredential = new NetworkCredential(userName, passWord);
            var siteUri = new Uri(formattedAddress);
            return formattedCredential.GetCredential(siteUri, "basic");
        }

        /// <summary>
        /// Returns an empty document when publishUrl is null or the server answers 404, so a site
        /// without a Web.config contributes no settings; other failures propagate.
        /// </summary>
        private XmlDocument GetSitesWebConfig(string publishUrl, string userName, string passWord) {
            var siteXML = new XmlDocument();
            const string webConfigLocation = "/api/vfs/site/wwwroot/Web.config";
            var formattedSiteUrl = publishUrl;
            if (formattedSiteUrl != null) {
                formattedSiteUrl = sslPrefix + formattedSiteUrl + webConfigLocation;
                using (var webClient = new WebClient()) {
                    webClient.Credentials = GetFormattedCredential(formattedSiteUrl, userName, passWord);
                    // Staged on disk because XmlDocument.Load reads from this path; a leftover
                    // copy from an earlier run is removed first.
                    var downloadLocation = this.currentDirectory + "/DownloadedWeb.config";
                    if (File.Exists(downloadLocation)) {
                        File.Delete(downloadLocation);
                    }
                    try
                    {
                        webClient.DownloadFile(formattedSiteUrl, downloadLocation);
                        siteXML.Load(downloadLocation);
                        File.Delete(downloadLocation);
                    }
                    catch (WebException webException)
                    {
                        // Only an HTTP error response with status 404 is swallowed; timeouts,
                        // connection failures and other status codes rethrow with the original
                        // stack.
                        if (webException.Status == WebExceptionStatus.ProtocolError &&
                            webException.Response != null)
                        {
                            if (((HttpWebResponse)(webException.Response)).StatusCode !=
                                HttpStatusCode.NotFound)
                                throw;
                        }
                        else
                            throw;
                    }
                }
            }
            return siteXML;
        }

        internal void SetExistingParamValues(string siteName, AzureProfileReader azureProfile, ref List<WorkingParameter> WorkingParameters) {
            // Both fetches finish before the loop, so a failure in either leaves every parameter
            // unchanged.
            var filteredWebConfig = GetSitesFilteredWebConfig(azureProfile);
            var appSettingNodes = GetSitesSpecificAppSettings(azureProfile);
            //Note: AppSettings value should take precedence
            foreach (var wp in WorkingParameters) {
                // For example, a parameter named Mode present in both lists gets the settings
                // value and Editable false, while one found only in Web.config gets that value and
                // keeps its Editable flag; an unmatched parameter keeps its value.
                var specificWPNode = appSettingNodes.FirstOrDefault(x => x.Key == wp.Name);
                if(specificWPNode == null) {
                    var genericWPNode = filteredWebConfig.FirstOrDefault(x => x.Key == wp.Name);
                    if (genericWPNode != null) {
                        wp.Value = genericWPNode.Value;
                    }
                } else {
                    wp.Value = specificWPNode.Value;
                    wp.Editable = false;
                }
            }
        }
    }
}
