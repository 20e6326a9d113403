using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using BiPortal.Classes.EmbedApi;
using BiPortal.Classes.EmbedApi.PbiAod;
using BiPortal.Classes.Security;
using BiPortal.Classes.Utils;
using BiPortal.Models.DTOs;
using BiPortal.Models.Enums;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BiPortal.Tests
{
    public class UtilsAuthEmbedTests
    {
        private static HttpActionContext Context(string url, RoleTypes? roleFlag)
        {
            var identity = roleFlag == null ? new ClaimsIdentity() : new ClaimsIdentity(new[] { new Claim("AppRoleFlag", roleFlag.ToString()) }, "test");
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.SetConfiguration(new HttpConfiguration());
            return new HttpActionContext
            {
                ControllerContext = new HttpControllerContext { Request = request, RequestContext = new HttpRequestContext { Principal = new ClaimsPrincipal(identity) } }
            };
        }

        private class SharedAuthProbe : SharedAuthAttribute
        {
            internal bool Check(HttpActionContext context) => IsAuthorized(context);
        }

        // Shared endpoints take the API key check only when the path holds "/external"; the same
        // text in the query string leaves the caller's roles to decide.
        [Fact]
        public void SharedEndpointsChooseTheKeyCheckByThePathAlone()
        {
            var attribute = new SharedAuthProbe { AllowedRoles = RoleTypes.Consumer, AllowedApiScopes = ApiScope.Glossary };

            Assert.True(attribute.Check(Context("http://localhost/api/entities?returnUrl=/external", RoleTypes.Publisher)));
        }

        // Role rules: consumer endpoints take every portal role but the glossary ones, glossary
        // reader endpoints take administrators and glossary roles, the combined endpoints take any
        // role, other endpoints need a shared role, and no role or a failed sign-in is refused.
        [Fact]
        public void RoleChecksFollowTheEndpointsAllowedRoles()
        {
            Func<RoleTypes, RoleTypes, bool> allowed = (endpoint, user) =>
                new BipAuthorizeHandler(endpoint, c => true).IsAuthorized(Context("http://localhost/api/x", user));

            Assert.True(allowed(RoleTypes.Consumer, RoleTypes.TagManager));
            Assert.False(allowed(RoleTypes.Consumer, RoleTypes.GlossaryReader));
            Assert.True(allowed(RoleTypes.GlossaryReader, RoleTypes.GlossarySteward));
            Assert.False(allowed(RoleTypes.GlossaryReader, RoleTypes.Publisher));
            Assert.True(allowed(RoleTypes.Consumer | RoleTypes.GlossaryReader, RoleTypes.GlossarySteward));
            Assert.False(allowed(RoleTypes.Administrator, RoleTypes.Publisher));
            Assert.True(allowed(RoleTypes.Administrator | RoleTypes.Publisher, RoleTypes.Publisher));
            Assert.False(allowed(RoleTypes.Consumer | RoleTypes.GlossaryReader, RoleTypes.None));
            Assert.True(allowed(RoleTypes.None, RoleTypes.None));
            Assert.False(new BipAuthorizeHandler(RoleTypes.None, c => false).IsAuthorized(Context("http://localhost/api/x", RoleTypes.Administrator)));
        }

        // Power BI tiles and reports are embedded with a token asked for at the URL of the item:
        // ids come from the item URL, and the embed URL's query overrides them.
        [Fact]
        public async Task EmbedTokenUrlIsBuiltFromTheItemAndEmbedUrls()
        {
            const string group = "11111111-aaaa-4bbb-8ccc-000000000001", dashboard = "22222222-aaaa-4bbb-8ccc-000000000002",
                tile = "33333333-aaaa-4bbb-8ccc-000000000003", report = "44444444-aaaa-4bbb-8ccc-000000000004";

            var tileHelper = new AodGenerateTokenHelper(new Uri($"https://app.powerbi.com/Groups/{group}/Dashboards/{dashboard}/Tiles/{tile}"), null);
            Assert.Equal($"https://api.powerbi.com/v1.0/myorg/groups/{group}/dashboards/{dashboard}/tiles/{tile}/GenerateToken", await tileHelper.GetTokenUrl("token"));

            var reportHelper = new AodGenerateTokenHelper(new Uri($"https://app.powerbi.com/groups/{group}/reports/99999999-aaaa-4bbb-8ccc-000000000009"),
                new Uri($"https://app.powerbi.com/reportEmbed?reportId={report}&groupId={group}"));
            Assert.Equal($"https://api.powerbi.com/v1.0/myorg/groups/{group}/reports/{report}/GenerateToken", await reportHelper.GetTokenUrl("token"));
        }

        // Without row-level security the token only asks for View access; with it, the signed-in
        // user's UPN goes with the datasets and roles chosen in the report's parameters.
        [Fact]
        public void EmbedTokenBodyCarriesTheRowLevelSecurityIdentity()
        {
            var helper = new AodGenerateTokenHelper(new Uri("https://app.powerbi.com/groups/11111111-aaaa-4bbb-8ccc-000000000001/reports/44444444-aaaa-4bbb-8ccc-000000000004"), null);
            var settings = new List<EmbedSetting> { new EmbedSetting { Name = "upn", Value = "ann@example.com" } };

            Assert.Equal("{\"AccessLevel\":\"View\"}", helper.GetTokenBody(settings, new JArray()));

            var body = JObject.Parse(helper.GetTokenBody(settings, JArray.Parse(
                "[{id:'pbi-aod-report-1',value:true},{id:'pbi-aod-report-2',value:['ds1']},{id:'pbi-aod-report-4',value:['Sales','Audit']}]")));
            Assert.Equal("ann@example.com", (string)body["Identities"][0]["Username"]);
            Assert.Equal(new[] { "ds1" }, body["Identities"][0]["Datasets"].ToObject<string[]>());
            Assert.Equal(new[] { "Sales", "Audit" }, body["Identities"][0]["Roles"].ToObject<string[]>());
        }

        // Enabling Evrilia stores a token request whose JSON body holds the credentials as typed.
        [Fact]
        public void EvriliaTokenRequestCarriesTheCredentialsAsTyped()
        {
            var body = JObject.Parse(new EvriliaConfig { Email = "ann@example.com", Password = "p\"a\\ss" }.GetHttpCallConfig.Body);

            Assert.Equal("ann@example.com", (string)body["email"]);
            Assert.Equal("p\"a\\ss", (string)body["password"]);
        }

        // Only Power BI embedding exists; its failures are answered with the status found in the
        // error text.
        [Fact]
        public void EmbeddingFactoryGivesPowerBiAndItsErrorsKeepTheirStatus()
        {
            var embedding = EmbeddingFactory.Get(EmbeddingTypes.PbiAod);

            Assert.IsType<PbiAodEmbedding>(embedding);
            Assert.Equal(HttpStatusCode.Forbidden, embedding.ErrorResponse(new HttpRequestException("Response status code does not indicate success: 403 (Forbidden).")).StatusCode);
            Assert.Equal(HttpStatusCode.InternalServerError, embedding.ErrorResponse(new Exception("timeout")).StatusCode);
            Assert.Throws<Exception>(() => EmbeddingFactory.Get((EmbeddingTypes)1));
        }
    }
}
