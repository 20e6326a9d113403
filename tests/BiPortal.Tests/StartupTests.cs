using System.Net;
using System.Net.Http;
using System.Web.Http;
using BiPortal.Classes.Configuration;
using Xunit;

// Under Mono, DirectoryServicesFactory read its appSettings as empty while another test ran in
// parallel: the tests of this assembly run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BiPortal.Tests
{
    // The portal's Web API start-up configuration, run in Web API's own in-memory server.
    public class StartupTests
    {
        [Fact]
        public void WebApiConfigRoutesARequestToItsController()
        {
            var config = new HttpConfiguration();
            WebApiConfig.Register(config);
            using (var client = new HttpClient(new HttpServer(config)))
            {
                // The route reaches SourceSystemsController, whose global BipAuthorize filter
                // refuses an anonymous caller; an unknown route is not found.
                var response = client.GetAsync("http://localhost/api/SourceSystems").Result;
                Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
                Assert.Contains("Authorization has been denied", response.Content.ReadAsStringAsync().Result);

                Assert.Equal(HttpStatusCode.NotFound, client.GetAsync("http://localhost/api/NoSuchApi/1/2").Result.StatusCode);
            }
        }
    }
}
