using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.Deployment;
using Newtonsoft.Json.Linq;
using Perspective.WebDeploy.Config;
using Perspective.WebDeploy.Deployers;
using Perspective.WebDeploy.FileWrappers;
using Perspective.WebDeploy.Params;
using Perspective.WebDeploy.SelectionOptions;
using Perspective.WebDeploy.SyncParams;
using Xunit;

namespace PerspectiveWebDeploy.Tests
{
    // The wizard's jobs that need no WPF, on a package built here. Settings come from this
    // project's App.config (NetVersion core, OnPremises).
    public class WebDeployJobsTests
    {
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        private string BuildPackage()
        {
            var path = Path.Combine(dir, "site.zip");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                void Add(string name, string text)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(text);
                }
                Add("archive.xml", @"<sitemanifest><iisApp path='C:\build\site' /></sitemanifest>");
                Add("parameters.xml", @"<parameters>
  <parameter name='Db-Web.config Connection String' description='x' defaultValue='Server=new;'>
    <parameterEntry kind='XmlFile' scope='\\web\.config$' match=""/configuration/connectionStrings/add[@name='Db']/@connectionString"" />
  </parameter>
  <parameter name='Db_DatabasePublish-Web.config Connection String' defaultValue='Server=pub;' />
  <parameter name='Mail' defaultValue='a@b' />
</parameters>");
                Add("Content/C_C/build/site/web.config", "<configuration><connectionStrings><add name='Db' connectionString='Server=old;' /></connectionStrings></configuration>");
                Add("Content/C_C/build/site/bin/app.dll", "binary");
            }
            return path;
        }

        [Fact]
        public void ReadsTheSettings()
        {
            Assert.Equal("Test deploy", AppConfig.Title);
            Assert.Equal(NetVersion.Core, AppConfig.NetVersion);
            Assert.Equal(TraceLevel.Info, AppConfig.Verbosity);
            Assert.Equal(DeploymentTarget.OnPremises, AppConfig.DeploymentTarget);
            var setting = Assert.Single(new NetCoreSettings().ItemElements);
            Assert.Equal("Logging.LogLevel.Default", setting.Path);
            Assert.Equal("Warning", setting.Default);
        }

        [Fact]
        public void ReadsThePackagesParametersForASite()
        {
            var parameters = new ParamsSetup(BuildPackage(), "Default Web Site/site").GetParams();

            Assert.Equal(new[] { "Db", "Db_DatabasePublish", "Mail", "IIS Web Application Name", "Log level" }, parameters.Select(x => x.Name));
            Assert.Equal("Db-Web.config Connection String", parameters[0].OriginalName);
            Assert.Equal("Application upgrade connection string", parameters[0].Description);
            Assert.Equal("Application runtime connection string", parameters[1].Description);
            Assert.Equal("Mail", parameters[2].Description);
            Assert.False(parameters[3].Visible);
            Assert.Equal("Default Web Site/site", parameters[3].Value);
            Assert.Equal(ParamType.NetCoreParam, parameters[4].ParamType);
            Assert.Equal("Warning", parameters[4].Value);
        }

        [Fact]
        public async Task ExtractsThePackageWithItsParameterDefaults()
        {
            var traces = new List<string>();
            var extractor = new ExtractNetPackage();
            extractor.DeployTraceUpdated += (s, e) => traces.Add(e.Message);
            var extractPath = Path.Combine(dir, "Extract");

            var state = await extractor.Deploy(new ExtractDeploymentSettings(BuildPackage(), extractPath), CancellationToken.None, TraceLevel.Info);

            Assert.Equal(DeploymentStates.Extracted, state);
            Assert.Equal("binary", File.ReadAllText(Path.Combine(extractPath, "bin", "app.dll")));
            Assert.Contains("connectionString=\"Server=new;\"", File.ReadAllText(Path.Combine(extractPath, "web.config")));
            Assert.Contains(traces, x => x.StartsWith("Adding file"));
            Assert.Equal("Extracted package", traces.Last());
        }

        [Fact]
        public async Task AnExtractionThatFailsIsReportedAsFailed()
        {
            var traces = new List<string>();
            var extractor = new ExtractNetPackage();
            extractor.DeployTraceUpdated += (s, e) => traces.Add(e.Message);
            var blocked = Path.Combine(dir, "blocked");
            File.WriteAllText(blocked, "a file where the folder should be");

            var state = await extractor.Deploy(new ExtractDeploymentSettings(BuildPackage(), blocked), CancellationToken.None, TraceLevel.Info);

            Assert.Equal(DeploymentStates.Failed, state);
            Assert.StartsWith("ERR:", traces.Last());
        }

        [Fact]
        public async Task DeployWritesTheCoreSettingsThenReportsTheUnreachableSiteAndDumpsTheResult()
        {
            var package = BuildPackage();
            var extractPath = Directory.CreateDirectory(Path.Combine(dir, "Extract")).FullName;
            File.WriteAllText(Path.Combine(extractPath, "appsettings.json"), "{\"Logging\":{\"LogLevel\":{\"Default\":\"Information\"}}}");
            var parameters = new ObservableCollection<WorkingParameter>(new ParamsSetup(package, "Default Web Site/site").GetParams());
            parameters.Last().Value = "Error";
            var dumper = new DeployResultDumper();
            var deployer = new DeployToWebsite();
            deployer.DeployTraceUpdated += (s, e) => dumper.AppendToBuffer(e.Message);

            var state = await deployer.Deploy(new WebDeploymentSettings(DeploymentTarget.OnPremises, parameters, extractPath, package, "webserver", "", ""), CancellationToken.None, TraceLevel.Info);
            await dumper.PrintEntireBuffer();

            Assert.Equal(DeploymentStates.Failed, state);
            Assert.Equal("Error", (string)JObject.Parse(File.ReadAllText(Path.Combine(extractPath, "appsettings.json"))).SelectToken("Logging.LogLevel.Default"));
            var dump = File.ReadAllText(dumper.FullFileAddress);
            File.Delete(dumper.FullFileAddress);
            Assert.StartsWith("datetime: ", dump);
            Assert.Contains("ERROR!" + Environment.NewLine + typeof(DeploymentDetailedException), dump);
            Assert.Contains("'Default Web Site/site' on 'webserver'", dump);
        }
    }
}
