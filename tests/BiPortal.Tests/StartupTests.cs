using System;
using System.Net.Http;
using System.Web.Http;
using BiPortal.Classes.Configuration;
using Xunit;

// The tests of this assembly run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BiPortal.Tests
{
    // The portal's Web API start-up configuration, run in Web API's own in-memory server.
    public class StartupTests
    {
        [Fact]
        public void WebApiConfigRoutesARequestToItsController()
        {
            // Under Mono the test domain's appSettings at times read as empty while the runner's
            // threads load the configuration: the start-up runs in a domain of its own that reads
            // the test project's App.config.
            var domain = AppDomain.CreateDomain("startup", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile });
            domain.DoCallBack(() =>
            {
                var config = new HttpConfiguration();
                WebApiConfig.Register(config);
                using (var client = new HttpClient(new HttpServer(config)))
                {
                    var known = client.GetAsync("http://localhost/api/SourceSystems").Result;
                    var threads = client.GetAsync("http://localhost/api/comments/threads?Id=1").Result;
                    var newThread = client.PostAsync("http://localhost/api/comments/threads", new StringContent("{}")).Result;
                    var unknown = client.GetAsync("http://localhost/api/NoSuchApi/1/2").Result;
                    AppDomain.CurrentDomain.SetData("codes", $"{(int)known.StatusCode} {known.Content.ReadAsStringAsync().Result} | {(int)threads.StatusCode} {(int)newThread.StatusCode} | {(int)unknown.StatusCode}");
                }
            });
            var codes = (string)domain.GetData("codes");

            // The routes reach SourceSystemsController and the discussion's thread list and thread
            // start (CommentsController), whose global BipAuthorize filter refuses an anonymous
            // caller; an unknown route is not found.
            Assert.StartsWith("401 ", codes);
            Assert.Contains("Authorization has been denied", codes);
            Assert.Contains("| 401 401 |", codes);
            Assert.EndsWith("| 404", codes);
        }
    }
}
