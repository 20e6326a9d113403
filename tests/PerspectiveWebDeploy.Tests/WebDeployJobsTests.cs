/*
 * Tests the deployment jobs against a small Web Deploy zip that each test builds in its own
 * temporary folder. Parameters are read from the zip, the package is extracted, and a site deploy
 * is run against a server named webserver. The tests assert on the returned DeploymentStates, the
 * last trace message, and the files the jobs leave behind. When a test must see the program's own
 * configuration, ProgramsConfiguration runs the job in a second AppDomain and returns its value,
 * or rethrows its exception, in the test's domain.
 */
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
    // Runs a job in a domain whose configuration file is the program's own built
    // PerspectiveWebDeploy.exe.config (beside PerspectiveWebDeploy.exe), as the wizard reads it;
    // the result comes back to the calling domain through Done.
    public class ProgramsConfiguration<T> : MarshalByRefObject
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps the awaiting code in Run, including the
        /// AppDomain.Unload in its finally block, from running inline inside Done, which the job's
        /// domain calls through a proxy.
        /// </summary>
        private readonly TaskCompletionSource<T> result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

        internal static async Task<T> Run(Func<Task<T>> job)
        {
            // The new domain shares the test's base directory, so it loads the same assemblies.
            // Its configuration file is the path of the assembly that holds AppConfig with
            // ".config" appended.
            var domain = AppDomain.CreateDomain("PerspectiveWebDeploy", null, new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = typeof(AppConfig).Assembly.Location + ".config"
            });
            try
            {
                // The caller instance stays in this domain. The unwrapped instance lives in the
                // new domain, so the job runs there and reports back through the proxy to caller.
                var caller = new ProgramsConfiguration<T>();
                ((ProgramsConfiguration<T>)domain.CreateInstanceAndUnwrap(typeof(ProgramsConfiguration<T>).Assembly.FullName, typeof(ProgramsConfiguration<T>).FullName)).Start(job, caller);
                // Done fills this task. SetException makes the await rethrow the job's exception
                // here.
                return await caller.result.Task;
            }
            finally
            {
                // The domain is unloaded only after the result has arrived or the creation or
                // start has thrown.
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// This is async void, so Start returns to Run at the first incomplete await, and the
        /// outcome travels only through caller.Done. The catch turns any failure, synchronous or
        /// asynchronous, into a Done call with an error.
        /// </summary>
        public async void Start(Func<Task<T>> job, ProgramsConfiguration<T> caller)
        {
            try { caller.Done(null, await job()); }
            catch (Exception ex) { caller.Done(ex, default(T)); }
        }

        public void Done(Exception error, T value)
        {
            if (error != null) result.SetException(error); else result.SetResult(value);
        }
    }

    // The wizard's jobs that need no WPF, on a package built here. Settings come from this
    // project's App.config (NetVersion core, OnPremises) or, through ProgramsConfiguration, from
    // the program's own (NetVersion Classic).
    public class WebDeployJobsTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own empty folder under
        /// the temp path. An instance created inside the other domain makes its own folder there.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        /// <summary>
        /// Builds site.zip in dir. Content sits under Content/C_C/build/site, matching the
        /// C:\build\site path declared in archive.xml. The web.config holds Server=old; so a change
        /// from the parameters would show.
        /// </summary>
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
                // The first parameter has an XmlFile entry aimed at the Db connection string. The
                // other two carry only defaults.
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

        // The wizard's first read at start: its own built configuration carries the shipped settings.
        [Fact]
        public async Task ReadsTheProgramsOwnSettings()
        {
            // The five values are joined with | so a single string crosses back from the other
            // domain and one Equal checks them all.
            var settings = await ProgramsConfiguration<string>.Run(() => Task.FromResult(string.Join("|", AppConfig.Title, AppConfig.NetVersion,
                AppConfig.Verbosity, AppConfig.DeploymentTarget, new NetCoreSettings().ItemElements.Single().Path)));

            Assert.Equal("BiPortal deployment|Classic|Info|OnPremises|Logging.LogLevel.Default", settings);
        }

        [Fact]
        public void ReadsThePackagesParametersForASite()
        {
            // Given this zip, the assertions below expect three parameters from the package, with
            // the "-Web.config Connection String" suffix dropped from the names. After them come a
            // hidden site-name parameter holding the site passed in and a NetCore "Log level"
            // parameter defaulting to Warning.
            var parameters = new ParamsSetup(BuildPackage(), "Default Web Site/site").GetParams();

            Assert.Equal(new[] { "Db", "Db_DatabasePublish", "Mail", "IIS Web Application Name", "Log level" }, parameters.Select(x => x.Name));
            Assert.Equal("Db-Web.config Connection String", parameters[0].OriginalName);
            Assert.Equal("Application runtime connection string", parameters[0].Description);
            Assert.Equal("Application upgrade connection string", parameters[1].Description);
            Assert.Equal("Mail", parameters[2].Description);
            Assert.False(parameters[3].Visible);
            Assert.Equal("Default Web Site/site", parameters[3].Value);
            Assert.Equal(ParamType.NetCoreParam, parameters[4].ParamType);
            Assert.Equal("Warning", parameters[4].Value);
        }

        [Fact]
        public async Task AnExtractionThatSucceedsIsReportedAsExtracted()
        {
            var traces = new List<string>();
            var extractor = new ExtractNetPackage();
            extractor.DeployTraceUpdated += (s, e) => traces.Add(e.Message);

            // A successful extraction must end with Extracted, and its last trace must be exactly
            // "Extracted package".
            var state = await extractor.Deploy(new ExtractDeploymentSettings(BuildPackage(), Path.Combine(dir, "Extract")), CancellationToken.None, TraceLevel.Info);

            Assert.Equal(DeploymentStates.Extracted, state);
            Assert.Equal("Extracted package", traces.Last());
        }

        [Fact]
        public async Task AnExtractionThatFailsIsReportedAsFailed()
        {
            var traces = new List<string>();
            var extractor = new ExtractNetPackage();
            extractor.DeployTraceUpdated += (s, e) => traces.Add(e.Message);
            var blocked = Path.Combine(dir, "blocked");
            // A plain file at the target path stops the folder from being created, which forces
            // the extraction to fail.
            File.WriteAllText(blocked, "a file where the folder should be");

            var state = await extractor.Deploy(new ExtractDeploymentSettings(BuildPackage(), blocked), CancellationToken.None, TraceLevel.Info);

            Assert.Equal(DeploymentStates.Failed, state);
            Assert.StartsWith("ERR:", traces.Last());

            // A package that is not there fails the same way instead of throwing.
            state = await extractor.Deploy(new ExtractDeploymentSettings(Path.Combine(dir, "missing.zip"), Path.Combine(dir, "Extract")), CancellationToken.None, TraceLevel.Info);

            Assert.Equal(DeploymentStates.Failed, state);
            Assert.StartsWith("ERR:", traces.Last());
        }

        // An extracted folder that is not there is reported as a failed deployment, not thrown.
        [Fact]
        public async Task ADeployFromAMissingFolderIsReportedAsFailed()
        {
            var traces = new List<string>();
            var deployer = new DeployToWebsite();
            deployer.DeployTraceUpdated += (s, e) => traces.Add(e.Message);

            // No parameters are given, and both the folder and the zip are missing. The empty
            // strings are the last two settings.
            var state = await deployer.Deploy(new WebDeploymentSettings(DeploymentTarget.OnPremises, new ObservableCollection<WorkingParameter>(), Path.Combine(dir, "missing"), Path.Combine(dir, "missing.zip"), "webserver", "", ""), CancellationToken.None, TraceLevel.Info);

            Assert.Equal(DeploymentStates.Failed, state);
            Assert.StartsWith("ERROR!", traces.Last());
        }

        // Core (this project's settings) writes appsettings.json in the extracted folder and syncs
        // that folder; Classic (the program's own) sets the package's parameters and syncs the
        // package. Both reach the refused sync.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task DeployAppliesTheValuesThenReportsTheUnreachableSiteAndDumpsTheResult(bool programsConfiguration)
        {
            // For Classic, a fresh WebDeployJobsTests is created inside the other domain, so its
            // Deploy builds the package in that domain's own temporary folder.
            var (state, logLevel, dump) = programsConfiguration
                ? await ProgramsConfiguration<(DeploymentStates, string, string)>.Run(() => new WebDeployJobsTests().Deploy())
                : await Deploy();

            Assert.Equal(DeploymentStates.Failed, state);
            // Core replaces the appsettings.json value with Error from the Log level parameter.
            // Classic leaves the Information that Deploy wrote first.
            Assert.Equal(programsConfiguration ? "Information" : "Error", logLevel);
            Assert.StartsWith("datetime: ", dump);
            Assert.Contains("ERROR!" + Environment.NewLine + typeof(DeploymentDetailedException), dump);
            // The assertion expects the sync target named in the dump to differ by mode: an empty
            // application name under Classic and the site passed to ParamsSetup under Core.
            Assert.Contains(programsConfiguration ? "IisApp '' on 'webserver'" : "IisApp 'Default Web Site/site' on 'webserver'", dump);
        }

        private async Task<(DeploymentStates, string, string)> Deploy()
        {
            var package = BuildPackage();
            // The appsettings.json is written before deploying so that whether the deploy rewrote
            // it can be told from its final value.
            var extractPath = Directory.CreateDirectory(Path.Combine(dir, "Extract")).FullName;
            File.WriteAllText(Path.Combine(extractPath, "appsettings.json"), "{\"Logging\":{\"LogLevel\":{\"Default\":\"Information\"}}}");
            var parameters = new ObservableCollection<WorkingParameter>(new ParamsSetup(package, "Default Web Site/site").GetParams());
            // Last is the Log level parameter, going by the order asserted in
            // ReadsThePackagesParametersForASite. Error differs from both the Warning default and
            // the file's Information.
            parameters.Last().Value = "Error";
            var dumper = new DeployResultDumper();
            var deployer = new DeployToWebsite();
            // Every trace message is buffered in the dumper. The buffer is only written to disk by
            // PrintEntireBuffer after the deploy has finished.
            deployer.DeployTraceUpdated += (s, e) => dumper.AppendToBuffer(e.Message);

            var state = await deployer.Deploy(new WebDeploymentSettings(DeploymentTarget.OnPremises, parameters, extractPath, package, "webserver", "", ""), CancellationToken.None, TraceLevel.Info);
            await dumper.PrintEntireBuffer();

            // The dump is read before being deleted so that repeated runs leave no file at
            // FullFileAddress. The log level is then read back from appsettings.json by its dotted
            // path.
            var dump = File.ReadAllText(dumper.FullFileAddress);
            File.Delete(dumper.FullFileAddress);
            return (state, (string)JObject.Parse(File.ReadAllText(Path.Combine(extractPath, "appsettings.json"))).SelectToken("Logging.LogLevel.Default"), dump);
        }
    }
}
