using System;
using System.IO;
using System.Net.Http;
using System.Web.Http;
using BiPortal.Classes.Configuration;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BiPortal.Tests
{
    // The API explorer is served only when EnableSwagger is true, describing the ApiKey header.
    public class SwaggerConfigTests
    {
        // Runs SwaggerConfig.Register in an app domain whose appSettings hold the given EnableSwagger.
        private static string GetDocs(string enableSwagger)
        {
            var configFile = Path.GetTempFileName();
            File.WriteAllText(configFile, $"<configuration><appSettings><add key=\"EnableSwagger\" value=\"{enableSwagger}\"/></appSettings></configuration>");
            var domain = AppDomain.CreateDomain(enableSwagger, null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = configFile });
            domain.DoCallBack(() =>
            {
                var config = new HttpConfiguration();
                SwaggerConfig.Register(config);
                using (var client = new HttpClient(new HttpServer(config)))
                {
                    var response = client.GetAsync("http://localhost/swagger/docs/v1").Result;
                    AppDomain.CurrentDomain.SetData("docs", (int)response.StatusCode + " " + response.Content.ReadAsStringAsync().Result);
                }
            });
            File.Delete(configFile);
            return (string)domain.GetData("docs");
        }

        [Fact]
        public void SwaggerIsServedOnlyWhenEnabledAndDeclaresTheApiKeyHeader()
        {
            Assert.StartsWith("404 ", GetDocs("yes"));

            var docs = JObject.Parse(GetDocs("True").Substring(4));
            Assert.Equal("header", (string)docs["securityDefinitions"]["ApiKey"]["in"]);
            Assert.Equal("ApiKey", (string)docs["securityDefinitions"]["ApiKey"]["name"]);
        }
    }
}
