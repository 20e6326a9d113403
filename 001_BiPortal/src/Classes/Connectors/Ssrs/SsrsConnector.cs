/*
 * Copies a report server's catalog into the BIAssets table for one source system. Run reads the
 * source's JSON configuration into private properties. It opens a SOAP client whose binding and
 * credentials follow the configured authentication type and protocol, and lists catalog items
 * recursively from the root. It keeps data sources, reports, mobile reports, Excel workbooks and
 * .pbix or .xlsx resources. Each kept item updates the BIAsset that already has its catalog ID for
 * this source, or creates a new one; either way a connection JSON and an asset type are built for
 * it. Client and Trust are shared fields, so the per-item helpers work only while LoadItems holds
 * the client open.
 */
using BiPortal.Classes.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;

namespace BiPortal.Classes.Connectors.Ssrs
{
    internal class SsrsConnector : Connector, IConnector
    {
        private string WebPortalUrl { get; set; }
        private string WebServiceUrl { get; set; }
        private string SqlVersion { get; set; }
        private string Username { get; set; }
        private string Password { get; set; }
        private string Domain { get; set; }
        private JObject Configuration { get; set; }
        private ProtocolType Protocol { get; set; }
        private AuthType Authentication { get; set; }
        private ReportingService2010.ReportingService2010SoapClient Client { get; set; }
        private ReportingService2010.TrustedUserHeader Trust { get; set; }
        /// <summary>
        /// Always at least 65536 once ExtractConfig has run; SetBindingLimits also derives the
        /// buffer sizes from it.
        /// </summary>
        private int MaxReceivedMessageSize { get; set; }
        /// <summary>
        /// Trailing slashes are trimmed before the fragment is appended, so a configured URL ending
        /// in '/' does not produce '//ReportService2010.asmx'.
        /// </summary>
        private string SoapUrl => WebServiceUrl.TrimEnd('/') + Paths.RelativeSoapUrl;


        /// <summary>
        /// The base receives the source system ID and the display name "SQL Server Reporting
        /// Services".
        /// </summary>
        internal SsrsConnector(int sourceSystemId) : base(sourceSystemId, AssetTypes.Ssrs)
        {
        }

        /// <summary>
        /// Does nothing when CanRun is false. Otherwise it marks the run in progress, reads the
        /// configuration, loads the asset type and syncs the items, then reports the synced count.
        /// Any exception from these steps, including one thrown for an unsupported data source, is
        /// passed to SetError instead of propagating.
        /// </summary>
        public async Task Run()
        {
            if (!CanRun)
            {
                return;
            }

            try
            {
                await SetInProgress();
                ExtractConfig(Source.Configuration);
                await LoadAssetType();
                int syncCount = await LoadItems();
                await SetCompleted(syncCount, true);
            }
            catch (Exception ex)
            {
                await SetError(ex);
            }
        }

        /// <summary>
        /// Returns how many catalog items passed the filters. An exception from the listing or from
        /// any item's sync still closes the client before it reaches Run.
        /// </summary>
        private async Task<int> LoadItems()
        {
            var itemCount = 0;

            try
            {
                // GetConnection returns null for an authentication type it does not handle.
                Client = GetConnection();
                // An empty header is reused for every call made during this run, including the
                // data source lookups in the per-item helpers.
                Trust = new ReportingService2010.TrustedUserHeader();
                // Passing "/" with recursive set to true returns items in every folder, not just
                // the top level.
                var response = await Client.ListChildrenAsync(Trust, "/", true);
                var items = response.CatalogItems.Where(i => SsrsTypes.TypeList.Contains(i.TypeName));
                // Resources are kept only when their lowercased name contains ".pbix" or ".xlsx"
                // anywhere. For example, "Sales.PBIX" is kept and "logo.png" is dropped; items of
                // every other listed type are kept as they are.
                var filteredItems = items.Where(i => (i.TypeName != SsrsTypes.Resource) || (i.TypeName == SsrsTypes.Resource && (i.Name.ToLower().Contains(SsrsTypes.PbixExtension) || i.Name.ToLower().Contains(SsrsTypes.XlsxExtension))));

                await SyncItems(filteredItems);
                // The filter is a lazy query, so Count enumerates the filtered items again after
                // the sync.
                itemCount = filteredItems.Count();
            }
            finally
            {
                // Closes the client only if it was created and is not already closed, so a null
                // client from GetConnection is skipped.
                if (Client != null && Client.State != System.ServiceModel.CommunicationState.Closed)
                {
                    Client.Close();
                }
            }

            return itemCount;
        }

        /// <summary>
        /// Both create and update need the open Client and the Trust header, because data sources
        /// are looked up on the server.
        /// </summary>
        private async Task SyncItems(System.Collections.Generic.IEnumerable<ReportingService2010.CatalogItem> items)
        {
            // A query over this source's stored catalog IDs; Contains is applied to it once for
            // each catalog item.
            var existingItemIds = Context.BIAssets.Where(x => x.SourceSystemId == Source.Id).Select(x => x.SourceItemId);
            var catalogIds = items.Select(x => x.ID);

            foreach (var item in items)
            {
                if (existingItemIds.Contains(item.ID))
                {
                    await UpdateItem(item);
                }
                else
                {
                    await CreateItem(item);
                }
            }

            IQueryable<string> deletedIds = existingItemIds.Where(x => catalogIds.Contains(x) == false);
        }

        /// <summary>
        /// Builds the link stored under the {{Url}} parameter. For versions 2016, 2017 and 2019 it
        /// appends the item path to a portal route, or uses the catalog ID for resources and
        /// workbooks. Any other SqlVersion value, including 2012, 2014 or a missing one, uses the
        /// older Report.aspx form.
        /// </summary>
        private string CreateUrl(string relativePath, string typeName, string id)
        {
            var url = string.Empty;

            if (SqlVersion == SqlVersions.Sql2016 || SqlVersion == SqlVersions.Sql2017 || SqlVersion == SqlVersions.Sql2019)
            {
                if (typeName == SsrsTypes.MobileReport)

                {
                    // For example, the path "/Sales/Dash" becomes the trimmed portal URL followed
                    // by "/mobilereport/Sales/Dash".
                    url = WebPortalUrl.TrimEnd('/') + Paths.Sql2016MobileReportPath + relativePath;
                }
                else if (typeName == SsrsTypes.Resource || typeName == SsrsTypes.ExcelWorkbook )
                {
                    // Resources and workbooks are addressed by catalog ID through the REST content
                    // route, not by their path.
                    url = WebPortalUrl.TrimEnd('/') + string.Format(Paths.Sql2016ResourcePath, id);
                }
                else
                {
                    url = WebPortalUrl.TrimEnd('/') + Paths.Sql2016ReportPath + relativePath;
                }
            }
            else
            {
                // UrlEncode escapes the slashes too, so "/Sales/Q1" is appended as
                // "%2fSales%2fQ1".
                url = WebPortalUrl.TrimEnd('/') + Paths.Sql20122014ReportPath + HttpUtility.UrlEncode(relativePath);
            }

            return url;
        }

        private async Task UpdateItem(ReportingService2010.CatalogItem item)
        {
            // Resource and workbook names drop their extension, so "Budget.xlsx" is stored as
            // "Budget"; other item names are kept unchanged.
            var name = (item.TypeName == SsrsTypes.Resource || item.TypeName == SsrsTypes.ExcelWorkbook) ? Path.GetFileNameWithoutExtension(item.Name) : item.Name;
            var asset = Context.BIAssets.FirstOrDefault(x => x.SourceItemId == item.ID && x.SourceSystemId == Source.Id);

            // If the asset is not found, nothing happens. Only the name, update stamp, connection
            // and type are overwritten, so IsPublished, Tags, Experts and EmbedParameters keep
            // their stored values.
            if (asset != null)
            {
                asset.Name = name;
                asset.UpdatedDate = DateTime.UtcNow;
                asset.UpdatedBy = Source.RegisterAssetsAs;
                asset.Connection = CreateConnectionJson(item);
                asset.BIAssetTypeId = GetAssetType(item);
                await UpdateBiAssetAsync(asset);
            }
        }

        /// <summary>
        /// New assets start unpublished, with Tags, Experts and EmbedParameters set to empty JSON
        /// arrays. The registered and updated fields take the same time and the source's
        /// RegisterAssetsAs value.
        /// </summary>
        private async Task CreateItem(ReportingService2010.CatalogItem item)
        {
            var asset = new Models.Entities.BIAsset();
            var name = (item.TypeName == SsrsTypes.Resource || item.TypeName == SsrsTypes.ExcelWorkbook) ? Path.GetFileNameWithoutExtension(item.Name) : item.Name;

            asset.IsPublished = false;
            asset.Name = name;
            asset.RegisteredDate = DateTime.UtcNow;
            asset.UpdatedDate = DateTime.UtcNow;
            asset.RegisteredBy = Source.RegisterAssetsAs;
            asset.UpdatedBy = Source.RegisterAssetsAs;
            asset.Connection = CreateConnectionJson(item);
            asset.Tags = "[]";
            asset.Experts = "[]";
            asset.BIAssetTypeId = GetAssetType(item);
            asset.SourceItemId = item.ID;
            asset.EmbedParameters = "[]";

            await AddBiAssetAsync(asset);
        }

        /// <summary>
        /// Builds a JSON object whose action has a type and a params array of placeholder values.
        /// Data sources get an ODC-file action filled from their server-side connection string;
        /// reports, mobile reports, resources and workbooks get a Url action pointing at
        /// CreateUrl's link.
        /// </summary>
        private string CreateConnectionJson(ReportingService2010.CatalogItem item)
        {
            var root = new JObject();
            var action = new JObject();
            var actionParams = new JArray();

            if (item.TypeName == SsrsTypes.DataSource)
            {
                action.Add(CreateJProp("type", "ODC File"));
                ReportingService2010.DataSourceDefinition definition;
                // Makes a SOAP call for each data source; GetAssetType makes the same call again
                // for the same item.
                Client.GetDataSourceContents(Trust, item.Path, out definition);
                // Throwing here stops the whole sync. Items handled before it have already been
                // passed to UpdateBiAssetAsync or AddBiAssetAsync.
                if (definition == null || !SsrsDataSources.IsValid(definition.Extension))
                {
                    throw new NotSupportedException();
                }

                actionParams.Add(CreateJParam("{{Excel Connection Title}}", item.Name));
                // Each value falls back to a second key when the first is absent. For example,
                // "Server=srv;Catalog=Db" gives srv as the data source and Db as the initial
                // catalog.
                actionParams.Add(CreateJParam("{{Initial Catalog}}", SsrsDataSources.GetConStringValue(definition.ConnectString, "initial catalog", "catalog")));
                actionParams.Add(CreateJParam("{{Data Source}}", SsrsDataSources.GetConStringValue(definition.ConnectString, "data source", "server")));

                // Only OLEDB-MD sources get a {{Cube}} parameter, read from the connection
                // string's cube key.
                if (SsrsDataSources.IsCube(definition.Extension))
                {
                    actionParams.Add(CreateJParam("{{Cube}}", SsrsDataSources.GetConStringValue(definition.ConnectString, "cube")));
                }
            }
            else if (item.TypeName == SsrsTypes.Report || item.TypeName == SsrsTypes.MobileReport)
            {
                action.Add(CreateJProp("type", "Url"));
                actionParams.Add(CreateJParam("{{Url}}", CreateUrl(item.Path, item.TypeName, item.ID)));
            }
            else if (item.TypeName == SsrsTypes.Resource || item.TypeName == SsrsTypes.ExcelWorkbook)
            {
                action.Add(CreateJProp("type", "Url"));
                actionParams.Add(CreateJParam("{{Url}}", CreateUrl(item.Path, item.TypeName, item.ID)));
            }

            action.Add("params", actionParams);
            root.Add(CreateJProp("action", action));

            return root.ToString();
        }

        /// <summary>
        /// Maps the item to an asset type ID through (platform, kind) pairs from AssetTypes. Data
        /// sources split into cube or database by their server-side extension, and both workbooks
        /// and .xlsx resources map to the Excel kind.
        /// </summary>
        private int GetAssetType(ReportingService2010.CatalogItem item)
        {
            // Stays 0 when no branch matches, such as a resource whose name contains neither
            // extension.
            var assetType = 0;

            if (item.TypeName == SsrsTypes.DataSource)
            {
                ReportingService2010.DataSourceDefinition definition;
                Client.GetDataSourceContents(Trust, item.Path, out definition);
                if (definition == null || !SsrsDataSources.IsValid(definition.Extension))
                {
                    throw new NotSupportedException();
                }

                if (SsrsDataSources.IsCube(definition.Extension))
                {
                    assetType = GetAssetTypeId(AssetTypes.Ssas, AssetTypes.Cube);
                }
                else
                {
                    assetType = GetAssetTypeId(AssetTypes.Sql, AssetTypes.Database);
                }
            }
            else if (item.TypeName == SsrsTypes.Report)
            {
                assetType = GetAssetTypeId(AssetTypes.Ssrs, AssetTypes.PaginatedReport);
            }
            else if (item.TypeName == SsrsTypes.MobileReport)
            {
                assetType = GetAssetTypeId(AssetTypes.Ssrs, AssetTypes.MobileReport);
            }
            else if (item.TypeName == SsrsTypes.ExcelWorkbook)
            {
                assetType = GetAssetTypeId(AssetTypes.Ssrs, AssetTypes.Excel);
            }
            else if (item.TypeName == SsrsTypes.Resource)
            {
                // ".pbix" is tested first, so a name containing both extensions is typed as Power
                // BI Desktop.
                if (item.Name.ToLower().Contains(SsrsTypes.PbixExtension))
                {
                    assetType = GetAssetTypeId(AssetTypes.PowerBI, AssetTypes.Desktop);
                }
                else if (item.Name.ToLower().Contains(SsrsTypes.XlsxExtension))
                {
                    assetType = GetAssetTypeId(AssetTypes.Ssrs, AssetTypes.Excel);
                }
            }

            return assetType;
        }

        /// <summary>
        /// Chooses the binding and credential style from the configured authentication type.
        /// </summary>
        private ReportingService2010.ReportingService2010SoapClient GetConnection()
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
        /// Builds a binding that authenticates with NTLM using the configured domain account.
        /// </summary>
        private ReportingService2010.ReportingService2010SoapClient GetRsWindowsNtlmConnection()
        {
            var basicBinding = new BasicHttpBinding();
            var httpTransportSecurity = new HttpTransportSecurity();
            httpTransportSecurity.ClientCredentialType = HttpClientCredentialType.Ntlm;
            httpTransportSecurity.ProxyCredentialType = HttpProxyCredentialType.None;
            httpTransportSecurity.Realm = "";
            var messageSecurity = new BasicHttpMessageSecurity();
            messageSecurity.ClientCredentialType = BasicHttpMessageCredentialType.UserName;
            messageSecurity.AlgorithmSuite = System.ServiceModel.Security.SecurityAlgorithmSuite.Default;

            SetBindingLimits(basicBinding);

            // Over HTTP, TransportCredentialOnly sends the credentials without TLS; any other
            // protocol value uses Transport mode, which requires HTTPS.
            basicBinding.Security = new BasicHttpSecurity
            {
                Mode = Protocol == ProtocolType.Http ? BasicHttpSecurityMode.TransportCredentialOnly : BasicHttpSecurityMode.Transport,
                Transport = httpTransportSecurity,
                Message = messageSecurity
            };

            var endpointAddress = new EndpointAddress(SoapUrl);
            var rs = new ReportingService2010.ReportingService2010SoapClient(basicBinding, endpointAddress);

            // Impersonation level lets the server act as the supplied Windows account when it
            // handles the calls.
            rs.ClientCredentials.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Impersonation;
            rs.ClientCredentials.Windows.ClientCredential = new NetworkCredential(Username, Password, Domain);

            return rs;
        }

        private ReportingService2010.ReportingService2010SoapClient GetRsWindowsNegotiateConnection()
        {
            var basicBinding = new BasicHttpBinding();
            var httpTransportSecurity = new HttpTransportSecurity();
            // The Windows credential type lets the transport negotiate between Kerberos and NTLM.
            httpTransportSecurity.ClientCredentialType = HttpClientCredentialType.Windows;

            SetBindingLimits(basicBinding);
            
            basicBinding.Security = new BasicHttpSecurity
            {
                Mode = Protocol == ProtocolType.Http ? BasicHttpSecurityMode.TransportCredentialOnly : BasicHttpSecurityMode.Transport,
                Transport = httpTransportSecurity
            };

            var endpointAddress = new EndpointAddress(SoapUrl);
            var rs = new ReportingService2010.ReportingService2010SoapClient(basicBinding, endpointAddress);

            rs.ClientCredentials.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Impersonation;
            rs.ClientCredentials.Windows.ClientCredential = new NetworkCredential(Username, Password, Domain);

            return rs;
        }

        private ReportingService2010.ReportingService2010SoapClient GetRsBasicConnection()
        {
            var basicBinding = new BasicHttpBinding();
            var httpTransportSecurity = new HttpTransportSecurity();
            httpTransportSecurity.ClientCredentialType = HttpClientCredentialType.Basic;

            SetBindingLimits(basicBinding);

            basicBinding.Security = new BasicHttpSecurity
            {
                Mode = Protocol == ProtocolType.Http ? BasicHttpSecurityMode.TransportCredentialOnly : BasicHttpSecurityMode.Transport,
                Transport = httpTransportSecurity
            };

            var endpointAddress = new EndpointAddress(SoapUrl);
            var rs = new ReportingService2010.ReportingService2010SoapClient(basicBinding, endpointAddress);

            // Basic authentication receives "Domain\Username" as a single string. A null or empty
            // Domain still leaves the leading backslash.
            rs.ClientCredentials.UserName.UserName = Domain + "\\" + Username;
            rs.ClientCredentials.UserName.Password = Password;

            return rs;
        }

        /// <summary>
        /// Applies the configured size to the received message and buffer limits. WCF requires
        /// MaxBufferSize to equal MaxReceivedMessageSize in buffered transfer mode.
        /// </summary>
        private void SetBindingLimits(BasicHttpBinding binding)
        {
            binding.MaxReceivedMessageSize = MaxReceivedMessageSize;
            binding.MaxBufferSize = MaxReceivedMessageSize;
            // The pool gets eight times the message size, capped at int.MaxValue once the size
            // exceeds int.MaxValue / 8. For example, 65536 gives a pool of 524288.
            binding.MaxBufferPoolSize = MaxReceivedMessageSize > int.MaxValue/8 ? int.MaxValue : MaxReceivedMessageSize * 8;
        }

        /// <summary>
        /// Must run before LoadItems, because GetConnection, SoapUrl and CreateUrl read the
        /// properties it sets.
        /// </summary>
        private void ExtractConfig(string configuration)
        {
            Configuration = JObject.Parse(configuration);
            WebServiceUrl = Configuration.GetValueAsType<string>("WebServiceUrl");
            WebPortalUrl = Configuration.GetValueAsType<string>("WebPortalUrl");
            SqlVersion = Configuration.GetValueAsType<string>("SqlVersion");
            Username = Configuration.GetValueAsType<string>("Username");
            // The stored password is passed through Encryption.Decrypt before it is used in any
            // credential.
            Password = Encryption.Decrypt(Configuration.GetValueAsType<string>("Password"));
            Domain = Configuration.GetValueAsType<string>("Domain");

            // Both values come back as enums, and GetConnection and every binding builder switch
            // on them.
            Protocol = Configuration.GetValueAsType<string>("ProtocolType").ParseEnum<ProtocolType>();
            Authentication = Configuration.GetValueAsType<string>("AuthenticationType").ParseEnum<AuthType>();
            MaxReceivedMessageSize = Configuration.GetDefaultValueAsType<int>("MaxReceivedMessageSize");

            // Values below 64 KiB, such as 0 or 1000, are raised to 65536.
            if (MaxReceivedMessageSize < (65536))
            {
                MaxReceivedMessageSize = 65536;
            }

            if (MaxReceivedMessageSize > int.MaxValue)
            {
                MaxReceivedMessageSize = int.MaxValue;
            }
        }
    }
}
