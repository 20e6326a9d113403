/*
 * Deploys a web package or an extracted .NET Core folder to an IIS site through the Web Deploy API
 * on a background task, reporting progress through DeployTraceUpdated. Deploy builds destination
 * options from the target, adds the AppOffline rule and calls SyncToSite. SyncToSite picks the
 * source provider and path by AppConfig.NetVersion, applies parameters, syncs to the IisApp
 * provider and turns the result into a DeploymentStates value. Web Deploy's trace messages, error
 * summaries and the success summary all pass through InvokeDeployTrace. Messages built here are
 * raised inside Task.Run, so subscribers that touch UI must marshal to their own thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.Deployment;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Perspective.WebDeploy.Config;
using Perspective.WebDeploy.Classes;
using Perspective.WebDeploy.SelectionOptions;
using Perspective.WebDeploy.SyncParams;
using DeploymentTarget = Perspective.WebDeploy.Config.DeploymentTarget;

namespace Perspective.WebDeploy.Deployers
{
    internal class DeployToWebsite
    {
        /// <summary>
        /// Carries both Web Deploy's own trace messages and the messages this class builds.
        /// </summary>
        public event EventHandler<DeploymentTraceEventArgs> DeployTraceUpdated;

        /// <summary>
        /// The token only stops the task from starting; once it runs, the sync is not checked
        /// against it, and an early cancel makes the await throw TaskCanceledException.
        /// </summary>
        internal async Task<DeploymentStates> Deploy(WebDeploymentSettings deploymentSettings, CancellationToken cancellationToken, TraceLevel verbosityLevel)
        {
            return await Task.Run(() => {
                DeploymentBaseOptions destinationBaseOptions = GetBaseOptions(deploymentSettings);
                // Web Deploy filters the trace messages it raises by this level.
                destinationBaseOptions.TraceLevel = verbosityLevel;
                // Subscribed here and removed in SyncToSite's finally block, so each deployment
                // attaches the handler once.
                destinationBaseOptions.Trace += InvokeDeployTrace;

                var syncOptions = new DeploymentSyncOptions();
                // Web Deploy's AppOffline rule puts an app_offline.htm in the site while files are
                // copied, taking the application offline during the sync.
                DeploymentSyncOptions.GetAvailableRules().TryGetValue("AppOffline", out var rule);
                syncOptions.Rules.Add(rule);

                // The timestamp uses local time formatted with the current culture.
                DeployerTraceEvent startingBlock = new DeployerTraceEvent(verbosityLevel, "datetime: " + DateTime.Now + Environment.NewLine);
                InvokeDeployTrace(this, startingBlock);

                // SyncToSite catches its own exceptions, so a failed sync yields Failed rather
                // than a faulted task.
                return SyncToSite(deploymentSettings, destinationBaseOptions, syncOptions, verbosityLevel);
            }, cancellationToken);
        }

        private DeploymentBaseOptions GetBaseOptions(WebDeploymentSettings deploymentSettings)
        {
            var destinationBaseOptions = new DeploymentBaseOptions
            {
                IncludeAcls = true
            };

            // Only the destination side needs connection details; the source is always local.
            switch (deploymentSettings.Target)
            {
                case DeploymentTarget.Azure:
                    destinationBaseOptions.ComputerName = "https://" + deploymentSettings.Destination + "/MsDeploy.axd";
                    destinationBaseOptions.UserName = deploymentSettings.LoginName;
                    destinationBaseOptions.Password = deploymentSettings.Password;
                    destinationBaseOptions.AuthenticationType = "basic";
                    break;
                case DeploymentTarget.OnPremises:
                    // Destination is used unchanged as the machine name; no user name or password
                    // is set here.
                    destinationBaseOptions.ComputerName = deploymentSettings.Destination;
                    destinationBaseOptions.AuthenticationType = "NTLM";
                    break;
                case DeploymentTarget.None:
                    // The process is killed after the message box closes, so the break and the
                    // return below are not reached for None.
                    ExceptionPrinter.PrintAndMaybeCrash("Missing deployment target value from app.config or value is not a valid deployment target.", true);
                    break;
            }
            return destinationBaseOptions;
        }

        private DeploymentStates SyncToSite(WebDeploymentSettings deploymentSettings, DeploymentBaseOptions destinationBaseOptions, DeploymentSyncOptions syncOptions, TraceLevel traceLevel)
        {
            // Stays Failed unless SyncTo and LogOutcome both finish without an exception.
            var returnState = DeploymentStates.Failed;
            var sourceOptions = new DeploymentBaseOptions
            {
                IncludeAcls = true
            };

            // Core deploys the extracted folder through DirPath from ExtractPath; every other
            // version deploys the package file from PackagePath.
            var providerType = AppConfig.NetVersion == NetVersion.Core
                ? DeploymentWellKnownProvider.DirPath
                : DeploymentWellKnownProvider.Package;
            var source = AppConfig.NetVersion == NetVersion.Core
                ? deploymentSettings.ExtractPath
                : deploymentSettings.PackagePath;

            DeploymentObject deploymentObject = null;
            try
            {
                deploymentObject = DeploymentManager.CreateObject(providerType, source, sourceOptions);

                if (AppConfig.NetVersion == NetVersion.Classic)
                {
                    // Parameter values are set on the source object before SyncTo, which applies
                    // them during the sync.
                    UpdateNetClassicParameters(ref deploymentObject, deploymentSettings);
                }
                if (AppConfig.NetVersion == NetVersion.Core)
                {
                    // This rewrites appsettings.json on disk inside ExtractPath, so the extracted
                    // copy keeps the new values after the deployment.
                    UpdateNetCoreParameters(ref deploymentObject, deploymentSettings);
                }

                // For Core the IIS application comes from the "IIS Web Application Name" working
                // parameter; for packages the empty path leaves the site to the package's own
                // parameters.
                var destination = AppConfig.NetVersion == NetVersion.Core ? GetNetCoreIisSite(deploymentSettings) : string.Empty;
                // SyncTo runs the whole sync synchronously on this background thread and returns
                // the change counts.
                var outcome = deploymentObject.SyncTo(DeploymentWellKnownProvider.IisApp, destination, destinationBaseOptions, syncOptions);
                LogOutcome(traceLevel, outcome);
                returnState = DeploymentStates.Succeeded;
            }
            catch (DeploymentDetailedException deploymentException)
            {
                // Caught before the general handler so its ErrorCode can be added to the message.
                var type = deploymentException.GetType();
                var message = "ERROR!" + Environment.NewLine;
                message += type + Environment.NewLine;
                message += deploymentException.ErrorCode + Environment.NewLine;
                message += deploymentException.Message + Environment.NewLine;
                if (deploymentException.InnerException != null) {
                    // Uses the inner exception's own inner message when there is one, otherwise
                    // the inner message; deeper levels are not read.
                    message += (deploymentException.InnerException.InnerException ?? deploymentException.InnerException).Message;
                }
                DeployerTraceEvent deployerEvent = new DeployerTraceEvent(traceLevel, message);
                InvokeDeployTrace(this, deployerEvent);
            }
            catch (Exception exception)
            {
                var type = exception.GetType();
                var message = "ERROR!" + Environment.NewLine;
                message += type + Environment.NewLine;
                message += exception.Message;
                if (exception.InnerException != null) {
                    // The inner exception's full ToString, including its stack trace, is appended
                    // straight after Message with no line break.
                    message += exception.InnerException.ToString();
                }
                DeployerTraceEvent deployerEvent = new DeployerTraceEvent(traceLevel, message);
                InvokeDeployTrace(this, deployerEvent);
            }
            finally
            {
                // Unhooking keeps these options from calling this instance after the sync;
                // deploymentObject is still null when CreateObject threw.
                destinationBaseOptions.Trace -= InvokeDeployTrace;
                deploymentObject?.Dispose();
            }
            return returnState;
        }

        /// <summary>
        /// Only SyncParam entries are applied, matched on OriginalName ignoring case. First()
        /// throws when the package has no such name, and SyncToSite's general catch reports it.
        /// </summary>
        private void UpdateNetClassicParameters(ref DeploymentObject deploymentObject, WebDeploymentSettings deploymentSettings)
        {
            foreach (var workingSyncParam in deploymentSettings.WorkingSyncParams.Where(x => x.ParamType == ParamType.SyncParam))
            {
                var setParam = deploymentObject.SyncParameters.Where(param => param.Name.Equals(workingSyncParam.OriginalName, StringComparison.OrdinalIgnoreCase)).First();
                // The new value takes effect when SyncTo runs.
                setParam.Value = workingSyncParam.Value;
            }
        }

        private string GetNetCoreIisSite(WebDeploymentSettings deploymentSettings)
        {
            // Matching is exact and case-sensitive, unlike the Classic lookup. First throws when
            // no such parameter exists; by then UpdateNetCoreParameters has already rewritten
            // appsettings.json.
            return deploymentSettings.WorkingSyncParams.First(x => x.Name == "IIS Web Application Name").Value;
        }

        private void UpdateNetCoreParameters(ref DeploymentObject deploymentObject, WebDeploymentSettings deploymentSettings)
        {
            // Searches the whole extracted tree and takes the first match in GetFiles order; when
            // no file is found, every NetCoreParam value is skipped without a message.
            var appSettingsPath = Directory.GetFiles(deploymentSettings.ExtractPath, "appsettings.json", SearchOption.AllDirectories).FirstOrDefault();
            if (appSettingsPath == null)
            {
                return;
            }
            // Invalid JSON throws here, and SyncToSite's general catch reports it.
            JObject jObject = JObject.Parse(File.ReadAllText(appSettingsPath));
            foreach (var workingSyncParam in deploymentSettings.WorkingSyncParams.Where(x => x.ParamType == ParamType.NetCoreParam))
            {
                // Path is a JSONPath, for example "ConnectionStrings.Default"; SelectToken returns
                // null when nothing matches, and the Replace call then throws into the general
                // catch.
                var token = jObject.SelectToken(workingSyncParam.Path);
                token.Replace(workingSyncParam.Value);
            }
            // The file is written back with indented formatting, replacing its original layout.
            File.WriteAllText(appSettingsPath, jObject.ToString(Formatting.Indented));
        }

        /// <summary>
        /// Builds the success summary from the change counts; a nonzero Errors count still leaves
        /// the state as Succeeded.
        /// </summary>
        private void LogOutcome(TraceLevel traceLevel, DeploymentChangeSummary outcome)
        {
            var message = "SUCCESS!" + Environment.NewLine;
            message += "Error count: " + outcome.Errors + Environment.NewLine;
            message += "Objects deleted: " + outcome.ObjectsDeleted + Environment.NewLine;
            message += "Objects updated: " + outcome.ObjectsUpdated + Environment.NewLine;
            message += "Objects added: " + outcome.ObjectsAdded + Environment.NewLine;
            message += "Total changes: " + outcome.TotalChanges + Environment.NewLine;
            message += "Parameter changes: " + outcome.ParameterChanges + Environment.NewLine;
            DeployerTraceEvent deployerEvent = new DeployerTraceEvent(traceLevel, message);
            InvokeDeployTrace(this, deployerEvent);
        }

        /// <summary>
        /// Public so it can serve as Web Deploy's Trace handler; it always re-raises with this
        /// instance as sender.
        /// </summary>
        public void InvokeDeployTrace(object sender, DeploymentTraceEventArgs arguments)
        {
            DeployTraceUpdated?.Invoke(this, arguments);
        }
    }
}
