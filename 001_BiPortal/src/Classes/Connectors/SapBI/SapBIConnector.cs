/*
 * Copies SAP BusinessObjects BI repository documents into BI assets for one source system. Run
 * reads the JSON configuration, and LoadItems then logs on to get a session token, walks the
 * infostore recursively from the Root Folder and collects supported documents into a shared list.
 * Each collected item is created or updated as an asset matched by its source item id, and the
 * session is logged off in a finally block. Configuration must be extracted before logon, and
 * logon must succeed before any data request, because every request carries the token.
 */
using BiPortal.Classes.Utils;
using BiPortal.Models.Entities;
using Dasync.Collections;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace BiPortal.Classes.Connectors.SapBI
{
    public class SapBIConnector : Connector, IConnector
    {
        /// <summary>
        /// One HttpClient is shared by all instances, so the token and Accept headers go on each
        /// request; client-wide defaults would apply to every connector at once.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Atom entries and links, and BusinessObjects attr elements, sit in different namespaces;
        /// a lookup must pair the right namespace with the local name or it matches nothing.
        /// </summary>
        private static XNamespace AtomNs => "http://www.w3.org/2005/Atom";
        private static XNamespace BoApiNs => "http://www.sap.com/rws/bip";

        private JObject Configuration { get; set; }
        private string ApiUrl { get; set; }
        private string Username { get; set; }
        private string Password { get; set; }
        private string LogonToken { get; set; }
        private string AuthType { get; set; }

        /// <summary>
        /// GetFile fills this list concurrently from parallel folder walks, which is why every Add
        /// is taken under _itemsLock.
        /// </summary>
        private List<FormattedItem> Items = new List<FormattedItem>();
        private readonly object _itemsLock = new object();

        /// <summary>
        /// Maps the repository type attribute to the asset type name given to GetAssetTypeId;
        /// documents whose type key is absent are skipped.
        /// </summary>
        private Dictionary<string, string> Types = new Dictionary<string, string>()
        {
            { "AAD.AnalysisApplication","Analysis Application" },
            { "XL.XcelsiusEnterprise","Dashboard" },
            { "Excel","Excel" },
            { "DataDiscoveryAlbum","Exploration View Set" },
            { "Flash","Flash" },
            { "DataDiscovery","Information Space" },
            { "VISILums","Lumira Document" },
            { "Webi","Web Intelligence" },
            { "Word","Word" },
        };

        internal SapBIConnector(int sourceSystemId) : base(sourceSystemId, "SAP BusinessObjects BI")
        {

        }

        public async Task Run()
        {
            if (!CanRun) return;

            try
            {
                await SetInProgress();
                // Must run before LoadItems, because Logon and every request build their URLs and
                // credentials from the fields it sets.
                ExtractConfig(Source.Configuration);
                await LoadAssetType();
                var syncCount = await LoadItems();
                await SetCompleted(syncCount, true);
            }
            catch (Exception ex)
            {
                // Any failure ends the run here, such as a rejected logon or a missing Root Folder
                // entry; if logon succeeded, LoadItems has already logged off by this point.
                await SetError(ex);
            }
        }

        private async Task<int> LoadItems()
        {
            // Logon sits outside the try, so a failed logon skips Logoff and no logoff request is
            // sent without a token.
            await Logon();
            try
            {
                var rootFolderId = await GetInfoStore();
                await IterateFolders(rootFolderId);

                // Matching uses SourceItemId within this source only, so the same id under another
                // source system still leads to CreateItem here.
                var existingItemIds = Context.BIAssets.Where(x => x.SourceSystemId == Source.Id).Select(x => x.SourceItemId);

                foreach (var item in Items)
                {
                    if (existingItemIds.Contains(item.Id)) await UpdateItem(item);
                    else await CreateItem(item);
                }

                // Counts every collected item, whether it was created or updated.
                return Items.Count;
            }
            finally
            {
                await Logoff();
            }
        }

        /// <summary>
        /// Errors from the logoff request are swallowed, so they cannot replace the sync count or
        /// an exception already thrown from LoadItems; the token is cleared either way.
        /// </summary>
        private async Task Logoff()
        {
            var request = new HttpRequestMessage(HttpMethod.Post, $"{ApiUrl}/logoff");
            request.Headers.Add("X-SAP-LogonToken", LogonToken);
            request.Headers.Add("Accept", "application/xml");
            try
            {
                using (await _httpClient.SendAsync(request)) { }
            }
            catch (Exception)
            {
            }
            LogonToken = null;
        }

        private async Task Logon()
        {
            var url = $"{ApiUrl}/logon/long";
            var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Add("Accept", "application/xml");
            // The body is an attrs document with userName, password and auth entries; the auth
            // entry lists secEnterprise, secLDAP, secWinAD and secSAPR3 as its possibilities.
            var body = new XDocument(
                new XElement("attrs",
                    new XElement("attr", new XAttribute("name", "userName"), new XAttribute("type", "string"), Username),
                    new XElement("attr", new XAttribute("name", "password"), new XAttribute("type", "string"), Password),
                    new XElement("attr", new XAttribute("name", "auth"), new XAttribute("type", "string"), new XAttribute("possibilities", "secEnterprise,secLDAP,secWinAD,secSAPR3"), AuthType)
                )
            );

            request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/xml");

            using (var response = await _httpClient.SendAsync(request))
            {
                var message = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var xml = XDocument.Parse(message);
                    // The token is the bip-namespaced attr named logonToken; a non-success
                    // response instead throws with the raw body as its message.
                    var logonToken = xml.Descendants(BoApiNs + "attr").SingleOrDefault(e => (string)e.Attribute("name") == "logonToken");
                    if (logonToken == null) throw new Exception("Could not find logon token on HTTP response");
                    LogonToken = logonToken.Value;
                }
                else throw new Exception(message);
            }
        }

        /// <summary>
        /// Searches the infostore listing for the Atom entry titled Root Folder and returns its id
        /// attr; First throws if either is missing, which aborts the sync.
        /// </summary>
        private async Task<string> GetInfoStore()
        {
            string subUrl = $"/infostore";
            var response = await BoApiGetData(subUrl);
            var xDoc = XDocument.Parse(response);
            var rootFolderId = xDoc.Descendants(AtomNs + "entry").First(x => x.Element(AtomNs + "title").Value == "Root Folder").Descendants(BoApiNs + "attr").First(x => (string)x.Attribute("name") == "id").Value;
            return rootFolderId;
        }

        /// <summary>
        /// Every data read goes through here; it relies on Logon having set LogonToken, and any
        /// non-success status becomes an exception carrying the response body.
        /// </summary>
        private async Task<string> BoApiGetData(string relUrl)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, $"{ApiUrl}{relUrl}");
            request.Headers.Add("X-SAP-LogonToken", LogonToken);
            request.Headers.Add("Accept", "application/xml");

            using (var response = await _httpClient.SendAsync(request))
            {
                var message = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode) return message;
                else throw new Exception(message);
            }
        }

        /// <summary>
        /// Entries typed Folder are recursed into and all others are fetched as files. A folder's
        /// files are fetched first, up to four at a time, then its subfolders, also up to four at a
        /// time. Each nested call starts its own batches, so total concurrent requests can exceed
        /// four.
        /// </summary>
        private async Task IterateFolders(string folderId)
        {
            var subUrl = $"/infostore/{folderId}/children";
            var response = await BoApiGetData(subUrl);
            var xDoc = XDocument.Parse(response);

            // Every entry needs a type attr, or First throws and the whole walk fails.
            var folders = xDoc.Descendants(AtomNs + "entry").Where(x => x.Descendants(BoApiNs + "attr").First(e => (string)e.Attribute("name") == "type").Value == "Folder").ToList();
            var files = xDoc.Descendants(AtomNs + "entry").Where(x => x.Descendants(BoApiNs + "attr").First(e => (string)e.Attribute("name") == "type").Value != "Folder").ToList();

            await files.ParallelForEachAsync(async file =>
            {
                var id = file.Descendants(BoApiNs + "attr").First(e => (string)e.Attribute("name") == "id").Value;
                await GetFile(id);
            }, 4);

            await folders.ParallelForEachAsync(async folder =>
            {
                var id = folder.Descendants(BoApiNs + "attr").First(e => (string)e.Attribute("name") == "id").Value;
                await IterateFolders(id);
            }, 4);
        }

        private async Task GetFile(string fileId)
        {
            var subUrl = $"/infostore/{fileId}";
            var response = await BoApiGetData(subUrl);
            var xDoc = XDocument.Parse(response);

            // Only documents that expose an Atom link titled OpenDocument are kept; its href
            // becomes the item's Url.
            var link = xDoc.Descendants(AtomNs + "link").FirstOrDefault(x => (string)x.Attribute("title") == "OpenDocument");
            var type = xDoc.Descendants(BoApiNs + "attr").First(e => (string)e.Attribute("name") == "type");

            if (link == null || type == null) return; // not a valid file type

            var linkVal = link.Attribute("href").Value;

            if (String.IsNullOrEmpty(linkVal)) return;
            // For example, Webi becomes Web Intelligence; any type not in the map returns here
            // without adding an item.
            if (!Types.ContainsKey(type.Value)) return; // not a valid file type

            var item = new FormattedItem()
            {
                Name = xDoc.Descendants(BoApiNs + "attr").First(e => (string)e.Attribute("name") == "name").Value,
                Id = xDoc.Descendants(BoApiNs + "attr").First(e => (string)e.Attribute("name") == "id").Value,
                Type = Types[type.Value],
                Url = linkVal
            };

            lock (_itemsLock)
            {
                Items.Add(item);
            }
        }

        /// <summary>
        /// Overwrites the name, connection, type and audit fields on this source's matching asset;
        /// if no asset matches, the item is skipped without error.
        /// </summary>
        private async Task UpdateItem(FormattedItem item)
        {
            var asset = Context.BIAssets.FirstOrDefault(x => x.SourceItemId == item.Id && x.SourceSystemId == Source.Id);

            if (asset != null)
            {
                asset.Name = item.Name;
                asset.UpdatedDate = DateTime.UtcNow;
                asset.UpdatedBy = Source.RegisterAssetsAs;
                asset.Connection = CreateConnectionJson(item);
                asset.BIAssetTypeId = GetAssetTypeId("SAP BusinessObjects BI", item.Type);

                await UpdateBiAssetAsync(asset);
            }

        }

        /// <summary>
        /// New assets start unpublished, with empty JSON arrays for tags, experts and embed
        /// parameters, and record the source's RegisterAssetsAs as both registrant and updater.
        /// </summary>
        private async Task CreateItem(FormattedItem item)
        {
            var connection = CreateConnectionJson(item);
            var typeId = GetAssetTypeId("SAP BusinessObjects BI", item.Type);

            var asset = new BIAsset()
            {
                IsPublished = false,
                Name = item.Name,
                RegisteredDate = DateTime.UtcNow,
                UpdatedDate = DateTime.UtcNow,
                RegisteredBy = Source.RegisterAssetsAs,
                UpdatedBy = Source.RegisterAssetsAs,
                Connection = connection,
                Tags = "[]",
                Experts = "[]",
                BIAssetTypeId = typeId,
                SourceItemId = item.Id,
                EmbedParameters = "[]"
            };

            await AddBiAssetAsync(asset);
        }

        /// <summary>
        /// Builds an action of type Url whose single parameter binds the {{Url}} placeholder to the
        /// item's OpenDocument link.
        /// </summary>
        private string CreateConnectionJson(FormattedItem item)
        {
            JObject root = new JObject();
            JObject actionObj = new JObject();
            JArray parameterizedProps = new JArray();

            actionObj.Add(CreateJProp("type", "Url"));
            parameterizedProps.Add(CreateJParam("{{Url}}", item.Url));
            actionObj.Add("params", parameterizedProps);
            root.Add(CreateJProp("action", actionObj));

            return root.ToString();
        }
        /// <summary>
        /// Reads ApiUrl, Username, the encrypted Password and AuthType from the source's JSON; the
        /// password is kept only in its decrypted form.
        /// </summary>
        private void ExtractConfig(string configuration)
        {
            Configuration = JObject.Parse(configuration);
            ApiUrl = Configuration.GetValueAsType<string>("ApiUrl");
            Username = Configuration.GetValueAsType<string>("Username");
            Password = Encryption.Decrypt(Configuration.GetValueAsType<string>("Password"));
            AuthType = Configuration.GetValueAsType<string>("AuthType");
            HttpUtils.SetConnectionLeaseLifetime(ApiUrl);
        }
    }
}
