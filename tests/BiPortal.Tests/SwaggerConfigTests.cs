/*
 * Each GetDocs call writes a temporary config file and points a new AppDomain at it, so that
 * domain reads the given EnableSwagger. Registration and a GET of the v1 docs then run inside that
 * domain, and the status code comes back through SetData and GetData.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Web.Http;
using BiPortal.Classes.Configuration;
using Xunit;

namespace BiPortal.Tests
{
    // The API explorer is served only when EnableSwagger is true.
    public class SwaggerConfigTests
    {
        // Runs SwaggerConfig.Register in an app domain whose appSettings hold the given EnableSwagger.
        private static int GetDocs(string enableSwagger)
        {
            // GetTempFileName creates an empty file, which is then overwritten.
            var configFile = Path.GetTempFileName();
            File.WriteAllText(configFile, $"<configuration><appSettings><add key=\"EnableSwagger\" value=\"{enableSwagger}\"/></appSettings></configuration>");
            // The same ApplicationBase lets the new domain load the test and portal assemblies.
            var domain = AppDomain.CreateDomain(enableSwagger, null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = configFile });
            domain.DoCallBack(() =>
            {
                var config = new HttpConfiguration();
                SwaggerConfig.Register(config);
                using (var client = new HttpClient(new HttpServer(config)))
                {
                    var response = client.GetAsync("http://localhost/swagger/docs/v1").Result;
                    // The status is stored as an int, which can pass between domains.
                    AppDomain.CurrentDomain.SetData("docs", (int)response.StatusCode);
                }
            });
            File.Delete(configFile);
            return (int)domain.GetData("docs");
        }

        [Fact]
        public void SwaggerIsServedOnlyWhenEnabled()
        {
            // "yes" is not taken as enabled, while "True" is.
            Assert.Equal(404, GetDocs("yes"));
            Assert.Equal(200, GetDocs("True"));
        }
    }
}
