/*
 * Pulls paged records from a remote bridge API over HTTP and stamps each record with local source
 * details before handing it on. BiPortalBridgeClient sends GET requests to {url}/api/bridge/{path}
 * with an ApiKey header, deserialises the payload and rewrites every result through
 * ApplySourceItemDetails. CreateBridgeReader returns a BiPortalBridgeReader that fetches one page
 * per ReadAsync call, keeping its page number and running row count between calls, until a page
 * comes back empty.
 */
using BiPortal.Classes.Utils;
using BiPortal.Classes.Connectors.Ebip.Models;
using BiPortal.Models.Interfaces;
using BiPortal.Models.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Threading.Tasks;

namespace BiPortal.Classes.Connectors.Ebip
{
    public class BiPortalBridgeClient : IBiPortalBridgeClient
    {
        /// <summary>
        /// url is stored without leading or trailing slashes so request paths can be joined with a
        /// single '/'; apiKey is attached to each request.
        /// </summary>
        private readonly string url, apiKey;
        private readonly int sourceSystemId;
        /// <summary>
        /// syncTime is stamped onto every record this client returns, so all records from one
        /// client share the same LastSynced value.
        /// </summary>
        private readonly DateTimeOffset syncTime;

        public BiPortalBridgeClient(string url, string apiKey, int sourceSystemId, DateTimeOffset syncTime)
        {
            // Trim removes slashes at both ends, e.g. "host/portal/" becomes "host/portal".
            this.url = url.Trim('/');
            this.apiKey = apiKey;
            this.sourceSystemId = sourceSystemId;
            this.syncTime = syncTime;

            HttpUtils.SetConnectionLeaseLifetime(url);
        }

        public BiPortalBridgeClient(BiPortalConnectorConfig config, int sourceSystemId, DateTimeOffset syncTime) : this(config.Url, config.ApiKey, sourceSystemId, syncTime)
        {
        }

        public async Task<BiPortalBridgePayload<TSourcedRecord>> GetPayloadAsync<TSourcedRecord>(string path, int pageNumber = 1) where TSourcedRecord : ISourcedRecord
        {
            // Page numbers start at 1 by default, e.g. path "Dataset" and page 3 request
            // .../api/bridge/Dataset?PageNumber=3.
            var requestUrl = $"{url}/api/bridge/{path}?PageNumber={pageNumber}";
            using (var request = new HttpRequestMessage(HttpMethod.Get, requestUrl))
            {
                // The key goes on each request, not on the shared HttpClient's default headers, so
                // clients with different keys can use the one static instance.
                request.Headers.Add("ApiKey", apiKey);

                using (var res = await _httpClient.SendAsync(request))
                {
                    // Any non-success status throws; a 401 gets a message about the API token, and
                    // every other status reports its code and reason phrase.
                    if (!res.IsSuccessStatusCode)
                    {
                        string message;

                        switch (res.StatusCode)
                        {
                            case HttpStatusCode.Unauthorized:
                                message = "Unauthorized client, please ensure the provided API token is valid.";
                                break;
                            default:
                                message = $"Unable to import data from Landeto Publish ({res.StatusCode}, {res.ReasonPhrase})";
                                break;
                        }
                        throw new Exception(message);
                    }

                    var payload = await res.Content.ReadAsAsync<BiPortalBridgePayload<TSourcedRecord>>();
                    // Results are materialised into a list so each record is rewritten once, here,
                    // with this client's source id and sync time in place of its remote key.
                    payload.Results = payload.Results.Select(x => ApplySourceItemDetails(x)).ToList();
                    return payload;
                }
            }
        }

        /// <summary>
        /// Moves the remote Id into SourceItemId as text and clears Id, e.g. Id 42 becomes
        /// SourceItemId "42" with Id 0; the updated record is returned so it can be used inside
        /// Select.
        /// </summary>
        public TSourcedRecord ApplySourceItemDetails<TSourcedRecord>(TSourcedRecord record) where TSourcedRecord : ISourcedRecord
        {
            record.SourceSystemId = sourceSystemId;
            record.SourceItemId = $"{record.Id}";
            record.Id = 0;
            record.LastSynced = syncTime;

            return record;
        }

        public async Task TestConnectionAsync()
        {
            // Only checks that the test endpoint answers with a success status; the response body
            // is not read.
            using (var request = new HttpRequestMessage(HttpMethod.Get, $"{url}/api/bridge/test"))
            {
                request.Headers.Add("ApiKey", apiKey);
                using (var res = await _httpClient.SendAsync(request))
                {
                    if (!res.IsSuccessStatusCode)
                    {
                        throw new Exception($"Unable to connect to the Landeto Publish Instance ({res.StatusCode}, {res.ReasonPhrase})");
                    }
                }
            }
        }

        /// <summary>
        /// One HttpClient is shared by all instances for the life of the process instead of one per
        /// request.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// The endpoint path is the record type's simple name, so a reader for a type named Asset
        /// requests api/bridge/Asset.
        /// </summary>
        public IBiPortalBridgeReader<TSourcedRecord> CreateBridgeReader<TSourcedRecord>() where TSourcedRecord : ISourcedRecord
        {
            var type = typeof(TSourcedRecord);
            return new BiPortalBridgeReader<TSourcedRecord>(this, type.Name);
        }
    }

    /// <summary>
    /// Stateful pager: each ReadAsync fetches the page at PageNumber and then advances it, so a
    /// caller loops while ReadAsync returns true and reads Data after each call.
    /// </summary>
    public class BiPortalBridgeReader<TSourcedRecord> : IBiPortalBridgeReader<TSourcedRecord> where TSourcedRecord : ISourcedRecord
    {
        private readonly IBiPortalBridgeClient client;

        public string Endpoint { get; }

        public IEnumerable<TSourcedRecord> Data { get; private set; }

        public int PageNumber { get; private set; }

        public int RowsAffected { get; private set; }

        public BiPortalBridgeReader(IBiPortalBridgeClient client, string endpoint)
        {
            this.client = client;
            Endpoint = endpoint;
            PageNumber = 1;
            RowsAffected = 0;
            // Data stays null until the first ReadAsync.
            Data = null;
        }

        public async Task<bool> ReadAsync()
        {
            var currentPayload = await client.GetPayloadAsync<TSourcedRecord>(Endpoint, PageNumber);
            // PageNumber advances only after a fetch returns, so a call that throws leaves the
            // same page to be requested next time.
            PageNumber++;

            Data = currentPayload.Results;
            // RowsAffected accumulates across pages, e.g. pages of 100, 100 and 37 rows give 237.
            RowsAffected += Data.Count();

            // An empty page returns false and ends the loop; Data then holds that empty result.
            return Data.Any();
        }
    }
}
