// Stands in for Microsoft.Graph (v4 client library): the sendMail call, posted as JSON to
// https://graph.microsoft.com/v1.0/me/sendMail or /users/{id}/sendMail.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Microsoft.Graph
{
    public class DelegateAuthenticationProvider
    {
        internal readonly Func<HttpRequestMessage, Task> AuthenticateRequestAsync;

        public DelegateAuthenticationProvider(Func<HttpRequestMessage, Task> authenticateRequestAsyncDelegate)
        {
            AuthenticateRequestAsync = authenticateRequestAsyncDelegate;
        }
    }

    public class GraphServiceClient
    {
        private static readonly HttpClient Http = new HttpClient();
        internal const string BaseUrl = "https://graph.microsoft.com/v1.0";
        private readonly DelegateAuthenticationProvider authenticationProvider;

        public GraphServiceClient(DelegateAuthenticationProvider authenticationProvider)
        {
            this.authenticationProvider = authenticationProvider;
        }

        public UserRequestBuilder Me => new UserRequestBuilder(this, BaseUrl + "/me");

        public GraphServiceUsersCollectionRequestBuilder Users => new GraphServiceUsersCollectionRequestBuilder(this);

        internal async Task PostAsync(string url, object content)
        {
            var settings = new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                NullValueHandling = NullValueHandling.Ignore,
                Converters = { new StringEnumConverter(new CamelCaseNamingStrategy()) }
            };
            using (var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(JsonConvert.SerializeObject(content, settings), Encoding.UTF8, "application/json") })
            {
                await authenticationProvider.AuthenticateRequestAsync(request);
                using (var response = await Http.SendAsync(request))
                {
                    // A failed response throws HttpRequestException with the status and body here;
                    // the Graph v4 client throws ServiceException instead.
                    if (!response.IsSuccessStatusCode)
                        throw new HttpRequestException($"Graph request {url} failed: {(int)response.StatusCode} {response.ReasonPhrase} {await response.Content.ReadAsStringAsync()}");
                }
            }
        }
    }

    public class GraphServiceUsersCollectionRequestBuilder
    {
        private readonly GraphServiceClient client;

        internal GraphServiceUsersCollectionRequestBuilder(GraphServiceClient client) { this.client = client; }

        public UserRequestBuilder this[string id] => new UserRequestBuilder(client, GraphServiceClient.BaseUrl + "/users/" + Uri.EscapeDataString(id));
    }

    public class UserRequestBuilder
    {
        private readonly GraphServiceClient client;
        private readonly string url;

        internal UserRequestBuilder(GraphServiceClient client, string url) { this.client = client; this.url = url; }

        public UserSendMailRequestBuilder SendMail(Message message, bool? saveToSentItems)
        {
            return new UserSendMailRequestBuilder(client, url + "/sendMail", message, saveToSentItems);
        }
    }

    public class UserSendMailRequestBuilder
    {
        private readonly UserSendMailRequest request;

        internal UserSendMailRequestBuilder(GraphServiceClient client, string url, Message message, bool? saveToSentItems)
        {
            request = new UserSendMailRequest(client, url, message, saveToSentItems);
        }

        public UserSendMailRequest Request() => request;
    }

    public class UserSendMailRequest
    {
        private readonly GraphServiceClient client;
        private readonly string url;
        private readonly Message message;
        private readonly bool? saveToSentItems;

        internal UserSendMailRequest(GraphServiceClient client, string url, Message message, bool? saveToSentItems)
        {
            this.client = client; this.url = url; this.message = message; this.saveToSentItems = saveToSentItems;
        }

        public Task PostAsync() => client.PostAsync(url, new { message, saveToSentItems });
    }

    public class Message
    {
        public string Subject { get; set; }
        public ItemBody Body { get; set; }
        public IEnumerable<Recipient> ToRecipients { get; set; }
    }

    public class ItemBody
    {
        public BodyType? ContentType { get; set; }
        public string Content { get; set; }
    }

    public enum BodyType
    {
        /// <summary>
        /// Only Html is defined here; the Graph library's BodyType also has Text.
        /// </summary>
        Html
    }

    public class Recipient
    {
        public EmailAddress EmailAddress { get; set; }
    }

    public class EmailAddress
    {
        public string Address { get; set; }
    }
}
