/*
 * Syncs the catalog of a Power BI Report Server into BIAsset rows through its ReportingService2010
 * SOAP endpoint. Run checks CanRun, marks the job in progress, reads connection settings from the
 * source's JSON configuration, and then LoadItems opens a SOAP client, lists catalog items
 * recursively from the root and creates or updates one asset per supported item before the count
 * is reported. Client and Trust, set in LoadItems, are shared state that CreateConnectionJson and
 * GetAssetType read for data sources, so those calls only work while LoadItems holds the
 * connection open. Any exception ends the run through SetError.
 */
using BiPortal.Classes.Utils;
using BiPortal.Models.Entities;
using BiPortal.ReportingService2010;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.Threading.Tasks;

namespace BiPortal.Classes.Connectors.PbiServer
{
    internal class PbisConnector : Connector, IConnector, IDisposable
    {
        private string WebPortalUrl { get; set; }
        private string WebServiceUrl { get; set; }
        private string Username { get; set; }
        private string Password { get; set; }
        private string Domain { get; set; }
        private JObject Configuration { get; set; }
        private ProtocolType Protocol { get; set; }
        private AuthType Authentication { get; set; }
        private ReportingService2010SoapClient Client { get; set; }
        private TrustedUserHeader Trust { get; set; }
        private bool OosIntegration { get; set; }
        private int MaxReceivedMessageSize { get; set; }
        /// <summary>
        /// Drops a trailing slash before appending the WSDL path, e.g. ".../ReportServer/" becomes
        /// ".../ReportServer/ReportService2010.asmx?wsdl".
        /// </summary>
        private string SoapUrl => WebServiceUrl.TrimEnd('/') + "/ReportService2010.asmx?wsdl";

        internal PbisConnector(int sourceSystemId) : base(sourceSystemId, "Power BI Report Server")
        {
        }

        public async Task Run()
        {
            // Cancel job if the source is invalid or disabled
            if (!CanRun) return;

            // ExtractConfig must run before LoadItems, because GetConnection reads the
            // authentication type, protocol, credentials and size limit that it sets.
            try
            {
                await SetInProgress();
                ExtractConfig(Source.Configuration);
                await LoadAssetType();
                var syncCount = await LoadItems();
                await SetCompleted(syncCount, true);
            }
            catch (Exception ex)
            {
                // Failures below, including a NotSupportedException from a data source with an
                // unsupported extension, land here and stop processing of the remaining items.
                await SetError(ex);
            }
        }

        private async Task<int> LoadItems()
        {
            var itemCount = 0;
            try
            {
                // Get all reports

                Client = GetConnection();
                // One empty trusted-user header is created and reused for every later SOAP call in
                // this run.
                Trust = new TrustedUserHeader();
                // The third argument asks for a recursive listing, so items in every folder below
                // the root come back in one call.
                var response = await Client.ListChildrenAsync(Trust, "/", true);
                // Only the six type names in PbisTypes.TypeList are kept; any other type, such as
                // folders, is dropped.
                var items = response.CatalogItems
                   .Where(i => PbisTypes.TypeList.Contains(i.TypeName));

                // Non-resource items pass unchanged; resources pass only when the lowercased name
                // contains .pbix or .xlsx, e.g. "Sales.PBIX" passes and "logo.png" does not.
                var filteredItems = items.Where(i => i.TypeName != PbisTypes.Resource || (i.TypeName == PbisTypes.Resource && (i.Name.ToLower().Contains(PbisTypes.PbixExtension) || i.Name.ToLower().Contains(PbisTypes.XlsxExtension))));

                await SyncItems(filteredItems);

                // filteredItems is a deferred query, so Count runs the filter again over the
                // listing; the number counts processed items, whether created or updated.
                itemCount = filteredItems.Count();
            }
            finally
            {
                // Close the connection
                if (Client != null && Client.State != CommunicationState.Closed)
                    Client.Close();
            }

            return itemCount;
        }



        private async Task SyncItems(IEnumerable<CatalogItem> items)
        {
            // The id query is built once but not run here; each Contains call below checks it
            // against assets of this source only.
            var existingItemIds = Context.BIAssets.Where(x => x.SourceSystemId == Source.Id).Select(x => x.SourceItemId);

            // Loop thru all of the "up to date" reports
            foreach (var item in items)
            {
                // Update the existing report
                if (existingItemIds.Contains(item.ID))
                    await UpdateItem(item);

                // Create a new report
                else
                    await CreateItem(item);
            }
        }

        /// <summary>
        /// Builds the portal link from the item type: mobile and Power BI reports get a viewer
        /// path, resources get a REST content-download URL by id, workbooks get an /excel path only
        /// when OosIntegration is set, and anything else, including paginated reports, gets
        /// /report. For example a portal URL ending "/reports/" and path "/Finance/Q1" of type
        /// PowerBIReport give ".../reports/powerbi/Finance/Q1".
        /// </summary>
        private string CreateUrl(string relativePath, string typeName, string id)
        {
            string url = string.Empty;
            if (typeName == "MobileReport")
            {
                url = WebPortalUrl.TrimEnd('/') + "/mobilereport" + relativePath;
            }
            else if (typeName == "Resource")
            {
                url = WebPortalUrl.TrimEnd('/') + $@"/api/v1.0/CatalogItems({id})/Model.Resource/Content/$value";
            }
            else if (typeName == "PowerBIReport")
            {
                url = WebPortalUrl.TrimEnd('/') + "/powerbi" + relativePath;
            }
            else if (typeName == "ExcelWorkbook")
            {
                // Without OosIntegration a workbook link points at its downloadable content
                // instead of a viewer path.
                if (OosIntegration)
                {
                    url = WebPortalUrl.TrimEnd('/') + "/excel" + relativePath;
                }
                else
                {
                    url = WebPortalUrl.TrimEnd('/') + $@"/api/v1.0/CatalogItems({id})/Model.Resource/Content/$value";
                }
            }
            else
            {
                url = WebPortalUrl.TrimEnd('/') + "/report" + relativePath;
            }

            return url;
        }

        private async Task UpdateItem(CatalogItem item)
        {
            // Resources and workbooks lose their extension, e.g. "Budget.xlsx" becomes "Budget";
            // other types keep the catalog name.
            var name = item.TypeName == PbisTypes.Resource || item.TypeName == PbisTypes.ExcelWorkbook? System.IO.Path.GetFileNameWithoutExtension(item.Name) : item.Name;
            // Find the Asset by the SourceItemId
            var asset = Context.BIAssets.FirstOrDefault(x => x.SourceItemId == item.ID && x.SourceSystemId == Source.Id);

            // Update the details
            // NOTE: Leave the registration fields and SourceItemId fields untouched
            if (asset != null)
            {
                // Only the name, update stamp and connection JSON change; the asset type is not
                // recomputed on update, and nothing happens when no matching asset is found.
                asset.Name = name;
                asset.UpdatedDate = DateTime.UtcNow;
                asset.UpdatedBy = Source.RegisterAssetsAs;
                asset.Connection = CreateConnectionJson(item);

                await UpdateBiAssetAsync(asset);
            }
        }

        private async Task CreateItem(CatalogItem item)
        {
            // New assets start unpublished, with empty JSON arrays for tags, experts and embed
            // parameters, and are keyed by the catalog item ID so SyncItems can match them later.
            var asset = new BIAsset();
            var name = item.TypeName == PbisTypes.Resource || item.TypeName == PbisTypes.ExcelWorkbook ? System.IO.Path.GetFileNameWithoutExtension(item.Name) : item.Name;
            asset.IsPublished = false;
            asset.Name = name;
            asset.RegisteredDate = DateTime.UtcNow;
            asset.UpdatedDate = DateTime.UtcNow;
            asset.RegisteredBy = Source.RegisterAssetsAs;
            asset.UpdatedBy = Source.RegisterAssetsAs;
            asset.Connection = CreateConnectionJson(item);
            asset.Tags = "[]";
            asset.Experts = "[]";
            // For data sources GetAssetType calls the server again, so Client must still be open
            // here.
            asset.BIAssetTypeId = GetAssetType(item);
            asset.SourceItemId = item.ID;
            asset.EmbedParameters = "[]";
            await AddBiAssetAsync(asset);
        }

        /// <summary>
        /// Builds the asset's connection JSON: a root "action" object holding a type and a "params"
        /// array of placeholder and value pairs. Data sources become an ODC File action whose
        /// params come from the server-side data source definition; the other supported types
        /// become a Url action with a single {{Url}} param.
        /// </summary>
        private string CreateConnectionJson(CatalogItem item)
        {
            var root = new JObject();
            var action = new JObject();
            var paramArray = new JArray();

            if (item.TypeName == PbisTypes.DataSource)
            {
                action.Add(CreateJProp("type", "ODC File"));
                DataSourceDefinition definition = null;
                // Synchronous SOAP call on the open Client; the definition's extension decides
                // both whether the source is supported and whether a cube parameter is added.
                Client.GetDataSourceContents(Trust, item.Path, out definition);

                // A missing definition or an extension that PbisDataSources rejects throws, which
                // aborts the whole sync instead of skipping the item.
                if (definition == null || !PbisDataSources.IsValid(definition.Extension))
                    throw new NotSupportedException();

                paramArray.Add(CreateJParam("{{Excel Connection Title}}", item.Name));
                // Each value is looked up in the connection string under either of the given keys,
                // e.g. "initial catalog" or "catalog".
                paramArray.Add(CreateJParam("{{Initial Catalog}}", PbisDataSources.GetConStringValue(definition.ConnectString, "initial catalog", "catalog")));
                paramArray.Add(CreateJParam("{{Data Source}}", PbisDataSources.GetConStringValue(definition.ConnectString, "data source", "server")));

                if (PbisDataSources.IsCube(definition.Extension))
                {
                    paramArray.Add(CreateJParam("{{Cube}}", PbisDataSources.GetConStringValue(definition.ConnectString, "cube")));
                }
            }
            else if (item.TypeName == PbisTypes.Report || item.TypeName == PbisTypes.MobileReport 
                || item.TypeName == PbisTypes.PowerBIReport || item.TypeName == PbisTypes.ExcelWorkbook)
            {
                action.Add(CreateJProp("type", "Url"));
                paramArray.Add(CreateJParam("{{Url}}", CreateUrl(item.Path, item.TypeName, item.ID)));
            }
            else if (item.TypeName == PbisTypes.Resource)
            {
                action.Add(CreateJProp("type", "Url"));
                paramArray.Add(CreateJParam("{{Url}}", CreateUrl(item.Path, item.TypeName, item.ID)));
            }

            action.Add("params", paramArray);
            root.Add(CreateJProp("action", action));
            return root.ToString();
        }

        /// <summary>
        /// Maps an item to an asset type id via GetAssetTypeId, using platform and type name; data
        /// sources fetch their definition again to tell cubes from databases. A resource whose name
        /// contains neither extension keeps id 0, though the filter in LoadItems keeps such
        /// resources out.
        /// </summary>
        private int GetAssetType(CatalogItem item)
        {
            var id = 0;

            if (item.TypeName == PbisTypes.DataSource)
            {
                DataSourceDefinition definition = null;
                Client.GetDataSourceContents(Trust, item.Path, out definition);

                if (definition == null || !PbisDataSources.IsValid(definition.Extension))
                    throw new NotSupportedException();

                if (PbisDataSources.IsCube(definition.Extension))
                {
                    id = GetAssetTypeId("SQL Server Analysis Services", "Cube");
                }
                else
                {
                    id = GetAssetTypeId("SQL Server", "Database");
                }
  
            }
            else if(item.TypeName == PbisTypes.Report)
            {
                id = GetAssetTypeId("Power BI Report Server", "Paginated Report");
            }
            else if (item.TypeName == PbisTypes.MobileReport)
            {
                id = GetAssetTypeId("Power BI Report Server", "Mobile Report");
            }
            else if (item.TypeName == PbisTypes.PowerBIReport)
            {
                id = GetAssetTypeId("Power BI Report Server", "Power BI Report");
            }
            else if (item.TypeName == PbisTypes.ExcelWorkbook)
            {
                id = GetAssetTypeId("Power BI Report Server", "Excel");
            }
            else if (item.TypeName == PbisTypes.Resource)
            {
                // Checked in order, so a name containing both .pbix and .xlsx counts as Power BI
                // Desktop.
                if (item.Name.ToLower().Contains(PbisTypes.PbixExtension))
                {
                    id = GetAssetTypeId("Power BI Report Server", "Power BI Desktop");
                }
                else if(item.Name.ToLower().Contains(PbisTypes.XlsxExtension))
                {
                    id = GetAssetTypeId("Power BI Report Server", "Excel");
                } 
            }       

            return id;
        }

        /// <summary>
        /// Any authentication type other than Basic, Negotiate or Ntlm yields no client.
        /// </summary>
        private ReportingService2010SoapClient GetConnection()
        {
            switch (Authentication)
            {
                case AuthType.Basic:
                    return GetRsBasicConnection();

                case AuthType.Negotiate:
                    return GetRsWindowsNegotiateConnection();

                case AuthType.Ntlm:
                    return GetRsWindowsNtlmConnection();

                default:
                    return null;
            }
        }

        /// <summary>
        /// NTLM client: Windows credentials from Username, Password and Domain, with impersonation
        /// allowed; Http maps to TransportCredentialOnly, which sends credentials without TLS,
        /// while any other protocol uses Transport, which needs https.
        /// </summary>
        private ReportingService2010SoapClient GetRsWindowsNtlmConnection()
        {
            // Create a binding
            BasicHttpBinding binding = new BasicHttpBinding();

            // Setup http transport with NTLM
            var httpTransportSecurity = new HttpTransportSecurity
            {
                ClientCredentialType = HttpClientCredentialType.Ntlm,
                ProxyCredentialType = HttpProxyCredentialType.None,
                Realm = ""
            };

            var messageSecurity = new BasicHttpMessageSecurity
            {
                ClientCredentialType = BasicHttpMessageCredentialType.UserName,
                AlgorithmSuite = SecurityAlgorithmSuite.Default
            };

            // Set max limits
            SetBindingLimits(binding);

            // Set the security to either http or https
            binding.Security = new BasicHttpSecurity()
            {
                Mode = Protocol == ProtocolType.Http ? BasicHttpSecurityMode.TransportCredentialOnly : BasicHttpSecurityMode.Transport,
                Transport = httpTransportSecurity,
                Message = messageSecurity
            };

            var address = new EndpointAddress(SoapUrl);
            var reportServerSvc = new ReportingService2010SoapClient(binding, address);

            // Set client credentials to NTLM
            reportServerSvc.ClientCredentials.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Impersonation;
            reportServerSvc.ClientCredentials.Windows.ClientCredential = new NetworkCredential(Username, Password, Domain);

            return reportServerSvc;
        }

        /// <summary>
        /// Negotiate client: the same shape as the NTLM one but with the Windows transport
        /// credential type and no message-security block.
        /// </summary>
        private ReportingService2010SoapClient GetRsWindowsNegotiateConnection()
        {
            // Create a binding
            BasicHttpBinding binding = new BasicHttpBinding();

            // Setup http transport with Windows authentication
            var httpTransportSecurity = new HttpTransportSecurity
            {
                ClientCredentialType = HttpClientCredentialType.Windows /* Windows Client Credentials */
            };

            // Set max limits
            SetBindingLimits(binding);

            // Set the security to either http or https
            binding.Security = new BasicHttpSecurity()
            {
                Mode = Protocol == ProtocolType.Http ? BasicHttpSecurityMode.TransportCredentialOnly : BasicHttpSecurityMode.Transport,
                Transport = httpTransportSecurity
            };

            var address = new EndpointAddress(SoapUrl);
            var reportServerSvc = new ReportingService2010SoapClient(binding, address);

            // Set Windows client credentials
            reportServerSvc.ClientCredentials.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Impersonation;
            reportServerSvc.ClientCredentials.Windows.ClientCredential = new NetworkCredential(Username, Password, Domain);

            return reportServerSvc;
        }

        /// <summary>
        /// Basic client: credentials go into the UserName slot instead of the Windows credential.
        /// </summary>
        private ReportingService2010SoapClient GetRsBasicConnection()
        {
            // Create a binding
            BasicHttpBinding binding = new BasicHttpBinding();

            // Setup http transport with Basic authentication
            var httpTransportSecurity = new HttpTransportSecurity
            {
                ClientCredentialType = HttpClientCredentialType.Basic
            };

            // Set max limits
            SetBindingLimits(binding);

            // Set the security to either http or https
            binding.Security = new BasicHttpSecurity()
            {
                Mode = Protocol == ProtocolType.Http ? BasicHttpSecurityMode.TransportCredentialOnly : BasicHttpSecurityMode.Transport,
                Transport = httpTransportSecurity
            };

            var address = new EndpointAddress(SoapUrl);
            var reportServerSvc = new ReportingService2010SoapClient(binding, address);

            // Set user name client credentials
            reportServerSvc.ClientCredentials.UserName.UserName = Domain + "\\" + Username;
            reportServerSvc.ClientCredentials.UserName.Password = Password;

            return reportServerSvc;
        }

        /// <summary>
        /// Uses one limit for the message and buffer sizes; with the 65536 floor from ExtractConfig
        /// the pool is 524288 bytes, and any limit above 268435455 (int.MaxValue / 8) caps the pool
        /// at int.MaxValue so the multiplication cannot overflow.
        /// </summary>
        private void SetBindingLimits(BasicHttpBinding binding)
        {
            binding.MaxReceivedMessageSize = MaxReceivedMessageSize;
            binding.MaxBufferSize = MaxReceivedMessageSize;

            // Pool size is eight times the buffer size, capped at Int.Max
            binding.MaxBufferPoolSize = MaxReceivedMessageSize > int.MaxValue / 8 ? int.MaxValue : MaxReceivedMessageSize * 8;
        }

        /// <summary>
        /// Reads connection settings from the source's JSON; the stored password is decrypted here,
        /// and the ProtocolType and AuthenticationType strings are parsed into enums.
        /// </summary>
        private void ExtractConfig(string configuration)
        {
            this.Configuration = JObject.Parse(configuration);
            WebServiceUrl = this.Configuration.GetValueAsType<string>("WebServiceUrl");
            WebPortalUrl = this.Configuration.GetValueAsType<string>("WebPortalUrl");
            Username = this.Configuration.GetValueAsType<string>("Username");
            Password = Encryption.Decrypt(this.Configuration.GetValueAsType<string>("Password"));
            Domain = this.Configuration.GetValueAsType<string>("Domain");
            OosIntegration = this.Configuration.GetValueAsType<bool>("OosIntegration");
            Protocol = this.Configuration.GetValueAsType<string>("ProtocolType").ParseEnum<ProtocolType>();
            Authentication = this.Configuration.GetValueAsType<string>("AuthenticationType").ParseEnum<AuthType>();

            MaxReceivedMessageSize = this.Configuration.GetDefaultValueAsType<int>("MaxReceivedMessageSize");
            // Values below 65536, including 0 and negatives, are raised to 65536.
            if (MaxReceivedMessageSize < 65536)
                MaxReceivedMessageSize = 65536;
            if (MaxReceivedMessageSize > int.MaxValue)
                MaxReceivedMessageSize = int.MaxValue;
        }
    }
}
