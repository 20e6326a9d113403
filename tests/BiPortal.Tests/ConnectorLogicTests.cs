using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Xml.Linq;
using BiPortal.Classes.BuiltInTypes;
using BiPortal.Classes.Connectors;
using BiPortal.Classes.Connectors.CustomAssets;
using BiPortal.Classes.Connectors.CustomAssets.CustomAssetsEntities;
using BiPortal.Classes.Connectors.PbiServer;
using BiPortal.Classes.Connectors.Ssrs;
using BiPortal.Classes.Connectors.TableauServer;
using TsConnector = BiPortal.Classes.Connectors.ThoughtSpot.TsConnector;
using AppPart = BiPortal.Classes.Connectors.ThoughtSpot.AppPart;
using FormattedItem = BiPortal.Classes.Connectors.TableauServer.FormattedItem;
using BiPortal.Classes.SeedData;
using BiPortal.Classes.Utils;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using BiPortal.ReportingService2010;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BiPortal.Tests
{
    /// <summary>
    /// Connectors open the portal database in their constructor, so these tests take an instance
    /// without running it and reach the connector's own private steps by name.
    /// </summary>
    internal static class ConnectorKit
    {
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        internal static T Bare<T>(string configuration = null) where T : Connector
        {
            var connector = (T)FormatterServices.GetUninitializedObject(typeof(T));
            Set(connector, "Source", new SourceSystem { Id = 7, Name = "Src", Configuration = configuration });
            Set(connector, "CamelCaseSettings", new Newtonsoft.Json.JsonSerializerSettings { ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver { NamingStrategy = new Newtonsoft.Json.Serialization.CamelCaseNamingStrategy() } });
            GC.SuppressFinalize(connector);
            return connector;
        }

        internal static object Call(object target, string method, params object[] args)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var found = type.GetMethods(All).FirstOrDefault(m => m.Name == method && m.GetParameters().Length == args.Length);
                if (found != null)
                {
                    try
                    {
                        var result = found.Invoke(target, args);
                        if (result is Task task)
                        {
                            task.GetAwaiter().GetResult();
                            return result.GetType().GetProperty("Result")?.GetValue(result);
                        }
                        return result;
                    }
                    catch (TargetInvocationException ex) { throw ex.InnerException; }
                }
            }
            throw new MissingMethodException(target.GetType().Name, method);
        }

        internal static void Set(object target, string name, object value)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField($"<{name}>k__BackingField", All) ?? type.GetField(name, All);
                if (field != null) { field.SetValue(target, value); return; }
            }
            throw new MissingFieldException(target.GetType().Name, name);
        }

        internal static object Get(object target, string name)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var prop = type.GetProperty(name, All);
                if (prop != null) return prop.GetValue(target);
                var field = type.GetField(name, All);
                if (field != null) return field.GetValue(target);
            }
            throw new MissingMemberException(target.GetType().Name, name);
        }
    }

    public class ConnectorLogicTests
    {
        private const string TabNs = "http://tableau.com/api";

        // Tableau: the user/password sign-in body carries the decrypted password and the site, and
        // the reply gives token, site and user (user id second, site id third).
        [Fact]
        public async Task TableauSignInBodyAndReplyRoundTrip()
        {
            var content = TabServRequests.UserPassSignInRequest("ann", Encryption.Encrypt("pw!"), "finance");
            var body = XElement.Parse(await content.ReadAsStringAsync()).Element("credentials");

            Assert.Equal("application/xml", content.Headers.ContentType.MediaType);
            Assert.Equal(("ann", "pw!", "finance"), ((string)body.Attribute("name"), (string)body.Attribute("password"), (string)body.Element("site").Attribute("contentUrl")));

            var token = TabServResponses.GetTokenFromSignIn($"<tsResponse xmlns='{TabNs}'><credentials token='tok'><site id='s1' contentUrl='finance'/><user id='u1'/></credentials></tsResponse>");
            Assert.Equal(("tok", "s1", "u1"), (token.Token, token.SiteId, token.UserId));
            // Without the API namespace nothing is found and sign-in fails.
            Assert.Throws<InvalidOperationException>(() => TabServResponses.GetTokenFromSignIn("<tsResponse><credentials token='t'/></tsResponse>"));
        }

        // Tableau: zero available is still one page; otherwise pages round up.
        [Fact]
        public void TableauPaginationCountsPagesRoundingUp()
        {
            Pagination Page(int total) => TabServResponses.GetPaginationFromResponse($"<tsResponse xmlns='{TabNs}'><pagination pageNumber='1' pageSize='100' totalAvailable='{total}'/></tsResponse>");

            Assert.Equal(new[] { 1, 3, 2 }, new[] { Page(0), Page(250), Page(200) }.Select(p => p.TotalPages));
        }

        // Tableau: the sign-in token counts as expiring ten minutes before its assumed expiry.
        [Fact]
        public void TableauTokenExpiresTenMinutesEarly()
        {
            var token = new LoginToken("t", "u", "s", "c");
            Assert.False(token.Expiring());
            token.Expires = DateTime.Now.AddMinutes(9);
            Assert.True(token.Expiring());
        }

        // Tableau: a tabbed workbook is one item linked to its first view (with tags only when
        // asked); an untabbed one gives one item per view; a workbook with no views gives nothing.
        [Fact]
        public void TableauWorkbooksBecomeWorkbookOrViewItems()
        {
            var connector = ConnectorKit.Bare<TabServConnector>();
            View V(string id) => new View { Id = id, Name = "N" + id, ContentUrl = "Book/sheets/" + id };
            ConnectorKit.Set(connector, "Workbooks", new List<Workbook>
            {
                new Workbook { Id = "w1", Name = "Tabbed", ShowTabs = true, Tags = { "hr" }, Views = { V("v1"), V("v2") } },
                new Workbook { Id = "w2", Name = "Plain", ShowTabs = false, Tags = { "x" }, Views = { V("v3"), V("v4") } },
                new Workbook { Id = "w3", Name = "Empty", ShowTabs = true },
            });
            ConnectorKit.Set(connector, "Config", new TabServConfiguration { ServerUrl = "https://tab", ContentUrl = "", SyncWorkbookTags = true });

            var items = (List<FormattedItem>)ConnectorKit.Call(connector, "GetFormattedItems");

            Assert.Equal(new[] { ("w1", "Workbook", "https://tab/#/views/Book/v1"), ("v3", "View", "https://tab/#/views/Book/v3"), ("v4", "View", "https://tab/#/views/Book/v4") },
                items.Select(i => (i.Id, i.Type, i.Url)));
            Assert.Equal(new[] { "hr" }, items[0].Tags);
            Assert.Empty(items[1].Tags);

            ConnectorKit.Set(connector, "Config", new TabServConfiguration { ServerUrl = "https://tab", ContentUrl = "sales", SyncWorkbookTags = false });
            var onSite = ((List<FormattedItem>)ConnectorKit.Call(connector, "GetFormattedItems"))[0];
            Assert.Equal("https://tab/#/site/sales/views/Book/v1", onSite.Url);
            Assert.Empty(onSite.Tags);
        }

        private static string RsConfig(string extra) =>
            "{\"WebServiceUrl\":\"https://rs/ReportServer/\",\"WebPortalUrl\":\"https://rs/Reports/\",\"Username\":\"u\",\"Password\":\"" + Encryption.Encrypt("p") +
            "\",\"Domain\":\"d\",\"ProtocolType\":\"Https\",\"AuthenticationType\":\"Basic\"" + extra + "}";

        // SSRS: 2016 and later link by portal route (resources by item id); older versions use
        // Report.aspx with the path encoded.
        [Fact]
        public void SsrsLinksFollowTheServerVersion()
        {
            var connector = ConnectorKit.Bare<SsrsConnector>();
            ConnectorKit.Call(connector, "ExtractConfig", RsConfig(",\"SqlVersion\":\"2017\""));
            string Url(string type) => (string)ConnectorKit.Call(connector, "CreateUrl", "/Sales/Q1 Report", type, "id-9");

            Assert.Equal("https://rs/Reports/report/Sales/Q1 Report", Url(SsrsTypes.Report));
            Assert.Equal("https://rs/Reports/mobilereport/Sales/Q1 Report", Url(SsrsTypes.MobileReport));
            Assert.Equal("https://rs/Reports/api/v1.0/CatalogItems(id-9)/Model.Resource/Content/$value", Url(SsrsTypes.ExcelWorkbook));

            ConnectorKit.Call(connector, "ExtractConfig", RsConfig(",\"SqlVersion\":\"2014\""));
            Assert.Equal("https://rs/Reports/Pages/Report.aspx?ItemPath=%2fSales%2fQ1+Report", Url(SsrsTypes.Report));
        }

        // Report servers: a missing or small message size is raised to 64 KB, with a pool eight
        // times that.
        [Fact]
        public void ReportServerMessageLimitsHaveAFloor()
        {
            var connector = ConnectorKit.Bare<PbisConnector>();
            ConnectorKit.Call(connector, "ExtractConfig", RsConfig(",\"OosIntegration\":false,\"MaxReceivedMessageSize\":1000"));
            var binding = new BasicHttpBinding();

            ConnectorKit.Call(connector, "SetBindingLimits", binding);

            Assert.Equal((65536L, 65536, 524288L), (binding.MaxReceivedMessageSize, binding.MaxBufferSize, binding.MaxBufferPoolSize));
        }

        // The report server connector registers SQL and cube data sources from their definitions.
        [Fact]
        public void ReportServerDataSourcesAreReadFromTheConnectString()
        {
            const string connectString = "Server=bi01; Catalog=Sales;Cube=Orders;";

            Assert.True(PbisDataSources.IsValid("OLEDB-MD") && PbisDataSources.IsCube("OLEDB-MD"));
            Assert.False(PbisDataSources.IsValid("ODBC"));
            Assert.Equal("bi01", PbisDataSources.GetConStringValue(connectString, "data source", "server"));
            Assert.Equal("Sales", PbisDataSources.GetConStringValue(connectString, "initial catalog", "catalog"));
            Assert.Equal("Orders", PbisDataSources.GetConStringValue(connectString, "cube"));
        }

        // Power BI Report Server: each listed kind gets a Url action on its own route; Excel
        // workbooks open in the Excel viewer only with Office Online integration.
        [Fact]
        public void PbisConnectionsLinkEachKindToItsRoute()
        {
            var connector = ConnectorKit.Bare<PbisConnector>();
            string Link(string type, bool oos)
            {
                ConnectorKit.Call(connector, "ExtractConfig", RsConfig(",\"OosIntegration\":" + (oos ? "true" : "false")));
                var json = JObject.Parse((string)ConnectorKit.Call(connector, "CreateConnectionJson", new CatalogItem { TypeName = type, Path = "/Fin/Budget", ID = "i1", Name = "Budget.xlsx" }));
                Assert.Equal("Url", (string)json["action"]["type"]);
                Assert.Equal("{{Url}}", (string)json["action"]["params"][0]["token"]);
                return (string)json["action"]["params"][0]["value"];
            }

            Assert.Equal("https://rs/Reports/powerbi/Fin/Budget", Link(PbisTypes.PowerBIReport, false));
            Assert.Equal("https://rs/Reports/excel/Fin/Budget", Link(PbisTypes.ExcelWorkbook, true));
            Assert.Equal("https://rs/Reports/api/v1.0/CatalogItems(i1)/Model.Resource/Content/$value", Link(PbisTypes.ExcelWorkbook, false));
            Assert.Equal("https://rs/Reports/report/Fin/Budget", Link(PbisTypes.Report, false));
        }

        // ThoughtSpot: stored embed parameters are kept and EmbedUrl replaced, not duplicated; an
        // empty EmbedUrl leaves them alone. App parts hang off the configured URL without its slash.
        [Fact]
        public void ThoughtSpotEmbedParamsAndAppParts()
        {
            var connector = ConnectorKit.Bare<TsConnector>();
            string Merge(string embedUrl) => (string)ConnectorKit.Call(connector, "CreateUpdateEmbedParamsJson", new BiPortal.Classes.Connectors.ThoughtSpot.FormattedItem { EmbedUrl = embedUrl },
                "[{\"id\":\"Height\",\"value\":\"600\"},{\"id\":\"EmbedUrl\",\"value\":\"old\"}]");

            var merged = JArray.Parse(Merge("https://ts/new"));
            Assert.Equal(new[] { ("Height", "600"), ("EmbedUrl", "https://ts/new") }, merged.Select(p => ((string)p["id"], (string)p["value"])));
            Assert.Equal("old", (string)JArray.Parse(Merge(""))[1]["value"]);

            ConnectorKit.Call(connector, "ExtractConfig", "{\"Upn\":\"a@b\",\"Url\":\"https://ts/\",\"TrustedToken\":\"k\",\"ImportAppParts\":true,\"ImportPinboards\":false,\"ImportVizs\":false}");
            Assert.Equal("https://ts/#/pinboards", AppPart.GetAppParts((string)ConnectorKit.Get(connector, "Url")).Single(p => p.Name == "Pinboards").Url);
        }

        // Custom assets: incoming embed parameters update or append by key, experts append only new
        // ids, and nothing given returns the stored text as it was.
        [Fact]
        public void CustomAssetsMergeEmbedParametersAndExperts()
        {
            var connector = ConnectorKit.Bare<CustomAssetsConnector>();
            var a = Guid.NewGuid();
            var b = Guid.NewGuid();

            var embed = JArray.Parse((string)ConnectorKit.Call(connector, "CreateOrUpdateEmbedParameters",
                new[] { new AssetEmbedParameter { Key = "Page", Value = "2" }, new AssetEmbedParameter { Key = "Filter", Value = "x" } }, "[{\"id\":\"Page\",\"value\":\"1\"}]"));
            var experts = (string)ConnectorKit.Call(connector, "CreateOrUpdateExperts", new[] { new AssetExpert { UserId = a }, new AssetExpert { UserId = b } }, $"[\"{a}\"]");

            Assert.Equal(new[] { ("Page", "2"), ("Filter", "x") }, embed.Select(p => ((string)p["id"], (string)p["value"])));
            Assert.Equal(new[] { a, b }, JArray.Parse(experts).Select(t => (Guid)t));
            Assert.Equal("stored", ConnectorKit.Call(connector, "CreateOrUpdateExperts", new AssetExpert[0], "stored"));
        }

        // Custom assets: the external database is reached with integrated security or with the
        // stored user and decrypted password, named after the source system.
        [Fact]
        public void CustomAssetsConnectionStringFollowsTheSecurityChoice()
        {
            var connector = ConnectorKit.Bare<CustomAssetsConnector>();
            ConnectorKit.Set(connector, "Configuration", new CustomAssetsConfiguration { Server = "db1", Database = "Ca", Username = "sa", Password = Encryption.Encrypt("pw"), UseIntegratedSecurity = false });
            var withUser = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder((string)ConnectorKit.Call(connector, "GetConnectionString"));
            ConnectorKit.Set(connector, "Configuration", new CustomAssetsConfiguration { Server = "db1", Database = "Ca", UseIntegratedSecurity = true });
            var integrated = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder((string)ConnectorKit.Call(connector, "GetConnectionString"));

            Assert.Equal(("db1", "Ca", "sa", "pw", false, "Src"), (withUser.DataSource, withUser.InitialCatalog, withUser.UserID, withUser.Password, withUser.IntegratedSecurity, withUser.ApplicationName));
            Assert.Equal((true, ""), (integrated.IntegratedSecurity, integrated.UserID));
        }

        // Custom assets: with the options the connector's database opens, Migrate finds the initial
        // migration, which creates every mapped table, keyed and linked, in the source's schema.
        [Fact]
        public void CustomAssetsMigrationCreatesTheTablesInTheSchema()
        {
            var db = FormatterServices.GetUninitializedObject(typeof(CustomAssetsDb));
            GC.SuppressFinalize(db);
            var options = (Microsoft.EntityFrameworkCore.DbContextOptions)ConnectorKit.Call(db, "GetOptions", "Server=none;Database=Ca", "ca");
            using var context = new Classes.Connectors.CustomAssets.CustomAssetsDbContext.CustomAssetsDbContext(options, "ca");

            var script = Microsoft.EntityFrameworkCore.Infrastructure.AccessorExtensions.GetService<Microsoft.EntityFrameworkCore.Migrations.IMigrator>(context).GenerateScript();

            foreach (var table in new[] { "Assets", "AssetExperts", "AssetTags", "AssetTerms", "AssetEmbedParameters", "ExportedTerms", "ExportedTags" })
            {
                Assert.Contains($"CREATE TABLE [ca].[{table}]", script);
            }
            Assert.Contains("CONSTRAINT [PK_ExportedTags] PRIMARY KEY ([Id])", script);
            Assert.Contains("FOREIGN KEY ([AssetId]) REFERENCES [ca].[Assets] ([Id]) ON DELETE CASCADE", script);
        }

        // The builder is immutable: an unconfigured one builds nothing, ADC is refused outright.
        [Fact]
        public void ConnectorBuilderDefaultsToNothingAndRefusesAdc()
        {
            var builder = new ConnectorBuilder();
            var adc = builder.WithConnectionType(ConnectorTypes.ADC);

            Assert.Null(builder.Build());
            Assert.Throws<NotImplementedException>(() => adc.Build());
        }

        // Stale-record handling needs a previous run of 4.9 or later, compared as a version; a run
        // of this build (the version the connector stores) qualifies.
        [Fact]
        public void StaleHandlingNeedsAVersionFromFourNineOn()
        {
            var connector = ConnectorKit.Bare<TabServConnector>();
            bool Supports(string lastRun)
            {
                ((SourceSystem)ConnectorKit.Get(connector, "Source")).LastRunVersion = lastRun;
                return (bool)ConnectorKit.Call(connector, "SupportsStaleAssetHandling");
            }

            Assert.Equal(new[] { false, false, true, true, true }, new[] { null, "4.8.9", "4.9", "4.10", VersionDetails.Version }.Select(Supports));
        }

        // Every subtype of a built-in group, and every type the connectors register assets under,
        // must have exactly one default asset type, or enabling/syncing fails.
        [Fact]
        public void BuiltInTypesAndConnectorTypesHaveOneDefaultEach()
        {
            var defaults = BiAssetTypeDefaults.Get();
            var groups = typeof(IBuiltInAssetGroup).Assembly.GetTypes()
                .Where(t => typeof(IBuiltInAssetGroup).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
                .Select(t => t.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Single())
                .Select(c => (IBuiltInAssetGroup)c.Invoke(c.GetParameters().Select(p => Activator.CreateInstance(p.ParameterType, true)).ToArray())).ToList();
            var pairs = groups.SelectMany(g => g.SubTypes.Select(s => (g.Type, s.SubType))).Concat(new[]
            {
                (BiPortal.Classes.Connectors.TableauServer.AssetTypes.TabServ, BiPortal.Classes.Connectors.TableauServer.AssetTypes.Workbook),
                (BiPortal.Classes.Connectors.TableauServer.AssetTypes.TabServ, BiPortal.Classes.Connectors.TableauServer.AssetTypes.View),
                (BiPortal.Classes.Connectors.Ssrs.AssetTypes.Ssas, BiPortal.Classes.Connectors.Ssrs.AssetTypes.Cube),
                (BiPortal.Classes.Connectors.Ssrs.AssetTypes.Sql, BiPortal.Classes.Connectors.Ssrs.AssetTypes.Database),
                (BiPortal.Classes.Connectors.Ssrs.AssetTypes.Ssrs, BiPortal.Classes.Connectors.Ssrs.AssetTypes.Excel),
                (BiPortal.Classes.Connectors.Ssrs.AssetTypes.PowerBI, BiPortal.Classes.Connectors.Ssrs.AssetTypes.Desktop),
                (BiPortal.Classes.Connectors.ThoughtSpot.AssetTypes.ThoughtSpot, BiPortal.Classes.Connectors.ThoughtSpot.AssetTypes.AppPart),
                (BiPortal.Classes.Connectors.SapBI.AssetTypes.SapBI, BiPortal.Classes.Connectors.SapBI.AssetTypes.Dashboards),
            }).ToList();

            Assert.True(groups.Count >= 5);
            Assert.All(pairs, p => Assert.Single(defaults, d => d.Type == p.Item1 && d.SubType == p.Item2));

            // A library needs an HTTP call only when its group is given a call id above 0.
            var ts = groups.OfType<BiPortal.Classes.BuiltInTypes.ThoughtSpot.TsGroup>().Single();
            var tsWithCall = new BiPortal.Classes.BuiltInTypes.ThoughtSpot.TsGroup(new BiPortal.Classes.BuiltInTypes.ThoughtSpot.TsSettings { HttpCallId = 4 });
            Assert.All(ts.SubTypes, s => Assert.False(s.AssetLibrary.RequiresHttpCall));
            Assert.All(tsWithCall.SubTypes, s => Assert.Equal((true, 4, false), (s.AssetLibrary.RequiresHttpCall, s.AssetLibrary.HttpCallId, s.AssetLibrary.RequiresOAuthProxy)));
        }
    }
}
