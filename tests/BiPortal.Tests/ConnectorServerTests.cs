using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using BiPortal.Classes.Connectors;
using BiPortal.Classes.Connectors.Ebip;
using BiPortal.Classes.Connectors.SapBI;
using BiPortal.Classes.Connectors.TableauServer;
using BiPortal.Classes.Connectors.ThoughtSpot;
using BiPortal.Classes.Utils;
using BiPortal.Models.Entities;
using Xunit;

namespace BiPortal.Tests
{
    /// <summary>
    /// Local HTTP endpoint on a free loopback port standing in for a BI server's REST API; the
    /// connector gets its URL from the configuration the test hands it.
    /// </summary>
    internal sealed class LocalServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        internal readonly List<(string Method, string Url, string Body, WebHeaderCollection Headers)> Requests = new();
        internal string Url { get; }

        internal LocalServer(Func<string, string, string, (int Status, string Body)> reply)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}";
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch { return; }
                    var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    lock (Requests) Requests.Add((ctx.Request.HttpMethod, ctx.Request.RawUrl, body, (WebHeaderCollection)ctx.Request.Headers));
                    var (status, text) = reply(ctx.Request.HttpMethod, ctx.Request.RawUrl, body);
                    var bytes = Encoding.UTF8.GetBytes(text);
                    ctx.Response.StatusCode = status;
                    ctx.Response.ContentType = text.StartsWith("<") ? "application/xml" : "application/json";
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
            });
        }

        public void Dispose() => listener.Close();
    }

    public class ConnectorServerTests
    {
        // Tableau: signs in with the token, then reads every page of workbooks (250 at 100 a page
        // is pages 1-3) and each workbook's views, all under the site and token from sign-in. A
        // refused sign-in fails with the server's reply.
        [Fact]
        public void TableauReadsAllWorkbookPagesAndTheirViews()
        {
            const string ns = "xmlns='http://tableau.com/api'";
            using var server = new LocalServer((method, url, body) =>
            {
                if (url.EndsWith("/auth/signin"))
                    return body.Contains("personalAccessTokenSecret=\"sec\"")
                        ? (200, $"<tsResponse {ns}><credentials token='tok'><site id='s1' contentUrl=''/><user id='u1'/></credentials></tsResponse>")
                        : (401, "bad credentials");
                if (url.Contains("/views"))
                {
                    var wb = url.Split('/')[6];
                    return (200, $"<tsResponse {ns}><views><view id='v-{wb}' name='V' contentUrl='{wb}/sheets/V'/></views></tsResponse>");
                }
                var page = url.Contains("pageNumber=") ? url.Substring(url.IndexOf("pageNumber=") + 11) : "1";
                return (200, $"<tsResponse {ns}><pagination pageNumber='{page}' pageSize='100' totalAvailable='250'/><workbooks><workbook id='w{page}' name='B' contentUrl='b' showTabs='false'><tags><tag label='t'/></tags></workbook></workbooks></tsResponse>");
            });
            TabServConnector Connector(string secret)
            {
                var c = ConnectorKit.Bare<TabServConnector>();
                ConnectorKit.Call(c, "ExtractConfig", "{\"ServerUrl\":\"" + server.Url + "\",\"UsePat\":true,\"Username\":\"pat\",\"Password\":\"" + Encryption.Encrypt(secret) + "\",\"ContentUrl\":\"\"}");
                ConnectorKit.Set(c, "Workbooks", new List<Workbook>());
                return c;
            }

            var connector = Connector("sec");
            ConnectorKit.Call(connector, "SignIn");
            ConnectorKit.Call(connector, "GetWorkbooksForSite");
            ConnectorKit.Call(connector, "GetViewsForWorkbooks");

            var workbooks = (List<Workbook>)ConnectorKit.Get(connector, "Workbooks");
            Assert.Equal(new[] { ("w1", "v-w1"), ("w2", "v-w2"), ("w3", "v-w3") }, workbooks.Select(w => (w.Id, w.Views.Single().Id)));
            Assert.Equal(new[] { "t" }, workbooks[0].Tags);
            Assert.All(server.Requests.Skip(1), r => Assert.Equal(("GET", "tok"), (r.Method, r.Headers["X-Tableau-Auth"])));
            Assert.Contains(server.Requests, r => r.Url == "/api/2.3/sites/s1/workbooks?pageSize=100&pageNumber=3");

            var refused = Assert.ThrowsAny<Exception>(() => ConnectorKit.Call(Connector("wrong"), "SignIn"));
            Assert.Equal("bad credentials", refused.Message);
        }

        private const string Atom = "http://www.w3.org/2005/Atom";
        private const string Bip = "http://www.sap.com/rws/bip";

        private static string Attrs(params (string Name, string Value)[] attrs) =>
            $"<attrs xmlns='{Bip}'>" + string.Concat(attrs.Select(a => $"<attr name='{a.Name}'>{a.Value}</attr>")) + "</attrs>";

        private static string Feed(params (string Id, string Type)[] entries) =>
            $"<feed xmlns='{Atom}'>" + string.Concat(entries.Select(e => $"<entry><title>x</title><content>{Attrs(("id", e.Id), ("type", e.Type))}</content></entry>")) + "</feed>";

        private static string Document(string id, string type, bool openable) =>
            $"<entry xmlns='{Atom}'>" + (openable ? $"<link title='OpenDocument' href='https://bo/doc?id={id}'/>" : "") + $"<content>{Attrs(("id", id), ("name", "Doc" + id), ("type", type))}</content></entry>";

        // SAP BI: logs on, finds the root folder, walks subfolders and keeps only documents of a
        // known kind that can be opened; every later call carries the logon token. A logon reply
        // without a token is refused.
        [Fact]
        public void SapBiWalksFoldersAndKeepsOpenableKnownDocuments()
        {
            var withToken = true;
            using var server = new LocalServer((method, url, body) => url switch
            {
                "/biprws/logon/long" => (200, withToken ? Attrs(("logonToken", "TOK")) : Attrs(("other", "x"))),
                "/biprws/infostore" => (200, $"<feed xmlns='{Atom}'><entry><title>Public</title><content>{Attrs(("id", "9"))}</content></entry><entry><title>Root Folder</title><content>{Attrs(("id", "23"))}</content></entry></feed>"),
                "/biprws/infostore/23/children" => (200, Feed(("30", "Folder"), ("41", "Webi"), ("42", "Pdf"), ("44", "Excel"))),
                "/biprws/infostore/30/children" => (200, Feed(("43", "XL.XcelsiusEnterprise"))),
                "/biprws/infostore/41" => (200, Document("41", "Webi", true)),
                "/biprws/infostore/42" => (200, Document("42", "Pdf", true)),
                "/biprws/infostore/43" => (200, Document("43", "XL.XcelsiusEnterprise", true)),
                "/biprws/infostore/44" => (200, Document("44", "Excel", false)),
                _ => (404, "missing"),
            });
            var connector = ConnectorKit.Bare<SapBIConnector>();
            // Its type map and item list are field initialisers, which run ahead of the base
            // constructor (that one stops at the absent database).
            try { typeof(SapBIConnector).GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Single().Invoke(connector, new object[] { 7 }); } catch (System.Reflection.TargetInvocationException) { }
            ConnectorKit.Set(connector, "Source", new SourceSystem { Id = 7 });
            ConnectorKit.Call(connector, "ExtractConfig", "{\"ApiUrl\":\"" + server.Url + "/biprws\",\"Username\":\"ann\",\"Password\":\"" + Encryption.Encrypt("pw") + "\",\"AuthType\":\"secLDAP\"}");

            ConnectorKit.Call(connector, "Logon");
            var root = (string)ConnectorKit.Call(connector, "GetInfoStore");
            ConnectorKit.Call(connector, "IterateFolders", root);

            var items = ((List<BiPortal.Classes.Connectors.SapBI.FormattedItem>)ConnectorKit.Get(connector, "Items")).OrderBy(i => i.Id);
            Assert.Equal(new[] { ("41", "Doc41", "Web Intelligence", "https://bo/doc?id=41"), ("43", "Doc43", "Dashboard", "https://bo/doc?id=43") },
                items.Select(i => (i.Id, i.Name, i.Type, i.Url)));
            Assert.Contains(">pw<", server.Requests[0].Body);
            Assert.All(server.Requests.Skip(1), r => Assert.Equal("TOK", r.Headers["X-SAP-LogonToken"]));

            withToken = false;
            Assert.Equal("Could not find logon token on HTTP response", Assert.ThrowsAny<Exception>(() => ConnectorKit.Call(connector, "Logon")).Message);
        }

        private sealed class HubLog : IConnectorStatusHubClient
        {
            public Task SyncMessage(int sourceSystemId, string syncMessage) => Task.CompletedTask;
            public Task SyncStatusChanged(int sourceSystemId, string syncStatus) => Task.CompletedTask;
        }

        // ThoughtSpot: the trusted secret buys a token, which each listing call passes on; pinboards
        // and each pinboard's visualizations become items with open and embed links.
        [Fact]
        public void ThoughtSpotListsPinboardsAndTheirVisualizations()
        {
            using var server = new LocalServer((method, url, body) =>
                url.EndsWith("/session/auth/token") ? (200, "TKN")
                : url.Contains("listobjectheaders") ? (200, "[{\"id\":\"p1\",\"name\":\"Board\"}]")
                : (200, "[{\"id\":\"v1\",\"title\":{\"value\":{\"text\":\"Chart\"}}}]"));
            var connector = ConnectorKit.Bare<TsConnector>();
            ConnectorKit.Set(connector, "HubClients", new HubLog());
            ConnectorKit.Set(connector, "Assets", new List<BiPortal.Classes.Connectors.ThoughtSpot.FormattedItem>());
            ConnectorKit.Call(connector, "ExtractConfig", "{\"Upn\":\"a@b\",\"Url\":\"" + server.Url + "/\",\"TrustedToken\":\"k\",\"ImportAppParts\":false,\"ImportPinboards\":true,\"ImportVizs\":true}");

            ConnectorKit.Set(connector, "AuthToken", ConnectorKit.Call(connector, "GenerateToken"));
            ConnectorKit.Call(connector, "GetPinboards");

            var assets = (List<BiPortal.Classes.Connectors.ThoughtSpot.FormattedItem>)ConnectorKit.Get(connector, "Assets");
            Assert.Equal(new[]
            {
                ("p1", "Board", "Pinboard", $"{server.Url}/#/pinboard/p1/", $"{server.Url}/#/embed/viz/p1/"),
                ("v1", "Chart", "Visualization", $"{server.Url}/#/pinboard/p1/", $"{server.Url}/#/embed/viz/p1/v1"),
            }, assets.Select(a => (a.Id, a.Name, a.Type, a.Url, a.EmbedUrl)));
            Assert.Equal(("secret_key=k&access_level=FULL&username=a@b", "ThoughtSpot"), (server.Requests[0].Body, server.Requests[0].Headers["X-Requested-By"]));
            Assert.All(server.Requests.Skip(1), r => Assert.Contains("username=a@b&auth_token=TKN&", r.Url));
        }

        // Bridge: the reader pages until an empty page, counting rows across pages; each record
        // takes this source's identity with the remote id as SourceItemId. A 401 names the API key,
        // other failures give their status; the connection test passes or fails with the server.
        [Fact]
        public void BridgeReaderPagesUntilEmptyAndStampsRecords()
        {
            var status = 200;
            using var server = new LocalServer((method, url, body) => (status, url switch
            {
                "/api/bridge/Tag?PageNumber=1" => "{\"Results\":[{\"Id\":42,\"Value\":\"a\"},{\"Id\":43,\"Value\":\"b\"}]}",
                "/api/bridge/Tag?PageNumber=2" => "{\"Results\":[{\"Id\":44,\"Value\":\"c\"}]}",
                _ => "{\"Results\":[]}",
            }));
            var syncTime = DateTimeOffset.UtcNow;
            var client = new BiPortalBridgeClient(new BiPortalConnectorConfig { Url = server.Url + "/", ApiKey = "key" }, 5, syncTime);
            var reader = client.CreateBridgeReader<Tag>();

            var pages = new List<List<Tag>>();
            while (reader.ReadAsync().Result) pages.Add(reader.Data.ToList());

            Assert.Equal((2, 3), (pages.Count, reader.RowsAffected));
            var tag = pages[1].Single();
            Assert.Equal(("44", 0, 5, (DateTimeOffset?)syncTime, "c"), (tag.SourceItemId, tag.Id, tag.SourceSystemId, tag.LastSynced, tag.Value));
            Assert.All(server.Requests, r => Assert.Equal("key", r.Headers["ApiKey"]));

            client.TestConnectionAsync().GetAwaiter().GetResult();

            status = 401;
            Assert.StartsWith("Unauthorized client", Assert.ThrowsAny<Exception>(() => client.GetPayloadAsync<Tag>("Tag").GetAwaiter().GetResult()).Message);
            status = 500;
            Assert.Contains("(InternalServerError,", Assert.ThrowsAny<Exception>(() => client.GetPayloadAsync<Tag>("Tag").GetAwaiter().GetResult()).Message);
            Assert.StartsWith("Unable to connect", Assert.ThrowsAny<Exception>(() => client.TestConnectionAsync().GetAwaiter().GetResult()).Message);
        }
    }
}
