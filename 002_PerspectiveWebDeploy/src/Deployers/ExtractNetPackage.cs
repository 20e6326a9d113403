/*
 * Unpacks a Web Deploy package into a local folder on a background task, reports messages through
 * DeployTraceUpdated, and returns Extracted or Failed. ExtractFiles opens the package with the
 * Package provider and copies its declared parameters into the sync options. It then syncs to
 * DirPath for .NET Core or to ContentPath otherwise, with deletion turned off. Exceptions become
 * trace messages and never escape, and on every path the trace handler is detached and the package
 * object disposed.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.Deployment;
using Perspective.WebDeploy.SelectionOptions;
using Perspective.WebDeploy.Config;

namespace Perspective.WebDeploy.Deployers
{
    internal class ExtractNetPackage
    {
        public event EventHandler<DeploymentTraceEventArgs> DeployTraceUpdated;

        internal async Task<DeploymentStates> Deploy(ExtractDeploymentSettings deploymentSettings, CancellationToken cancellationToken, TraceLevel traceLevel)
        {
            // The token only prevents the task from starting; an extraction already running is not
            // interrupted.
            return await Task.Run(() => ExtractFiles(deploymentSettings, traceLevel), cancellationToken);
        }

        private DeploymentStates ExtractFiles(ExtractDeploymentSettings deploymentSettings, TraceLevel traceLevel)
        {
            var returnState = DeploymentStates.Failed;
            // Raised before any Web Deploy object exists, so subscribers see this line even when
            // opening the package fails.
            DeployerTraceEvent startingBlock = new DeployerTraceEvent(traceLevel, "datetime: " + DateTime.Now + Environment.NewLine);
            InvokeDeployTrace(this, startingBlock);
            var source = new DeploymentBaseOptions
            {
                IncludeAcls = true
            };
            var destination = new DeploymentBaseOptions
            {
                IncludeAcls = true,
                TraceLevel = traceLevel
            };
            // Only the destination options carry the handler, so Web Deploy's trace messages are
            // forwarded for the write side only.
            destination.Trace += InvokeDeployTrace;
            DeploymentObject sourceObject = null;

            try
            {
                sourceObject = DeploymentManager.CreateObject(DeploymentWellKnownProvider.Package, deploymentSettings.PackagePath, source);

                var syncOptions = new DeploymentSyncOptions
                {
                    DoNotDelete = true
                };

                // Each of the package's parameters is redeclared in the sync options with its
                // name, description, default, tags and every one of its entries.
                sourceObject.SyncParameters.ToList().ForEach(x =>
                {
                    var syncParam = new DeploymentSyncParameter(x.Name, x.Description, x.DefaultValue, x.Tags);
                    x.Entries.ToList().ForEach(y => syncParam.Add(y));
                    syncOptions.DeclaredParameters.Add(syncParam);
                });

                // Core extracts through DirPath and other versions through ContentPath; both write
                // into ExtractPath.
                var destinationProvider = AppConfig.NetVersion == NetVersion.Core
                    ? DeploymentWellKnownProvider.DirPath
                    : DeploymentWellKnownProvider.ContentPath;
                // The returned change summary is discarded, so the success message carries no
                // counts.
                sourceObject.SyncTo(destinationProvider, deploymentSettings.ExtractPath, destination, syncOptions);
                var successMessage = $"Extracted package";
                DeployerTraceEvent successBlock = new DeployerTraceEvent(traceLevel, successMessage);
                InvokeDeployTrace(this, successBlock);
                // Set only when SyncTo returns without throwing.
                returnState = DeploymentStates.Extracted;
            }
            catch (DeploymentDetailedException deploymentException)
            {
                // Must come before the general catch so ErrorCode is included in the message.
                LogDeploymentException(traceLevel, deploymentException);
            }
            catch (Exception exception)
            {
                LogException(traceLevel, exception);
            }
            finally
            {
                // Unhooking keeps these options from calling this instance later; sourceObject is
                // null when CreateObject threw.
                destination.Trace -= InvokeDeployTrace;
                sourceObject?.Dispose();
            }

            return returnState;
        }

        private void LogException(TraceLevel traceLevel, Exception exception)
        {
            var type = exception.GetType();
            var message = "ERR:" + Environment.NewLine;
            message += type + Environment.NewLine;
            message += exception.Message;
            if (exception.InnerException != null) {
                // The full ToString of the inner exception, stack trace included, follows Message
                // with no line break.
                message += exception.InnerException.ToString();
            }
            DeployerTraceEvent deployerEvent = new DeployerTraceEvent(traceLevel, message);
            InvokeDeployTrace(this, deployerEvent);
        }

        private void LogDeploymentException(TraceLevel traceLevel, DeploymentDetailedException exception)
        {
            var type = exception.GetType();
            var message = "ERR:" + Environment.NewLine;
            message += type + Environment.NewLine;
            message += exception.ErrorCode + Environment.NewLine;
            message += exception.Message + Environment.NewLine;
            if (exception.InnerException != null) {
                // Uses the inner exception's own inner message when present, otherwise the inner
                // message; deeper levels are ignored.
                message += (exception.InnerException.InnerException ?? exception.InnerException).Message;
            }
            DeployerTraceEvent deployerEvent = new DeployerTraceEvent(traceLevel, message);
            InvokeDeployTrace(this, deployerEvent);
        }

        /// <summary>
        /// Public so it can be the Web Deploy Trace handler; it re-raises with this instance as
        /// sender.
        /// </summary>
        public void InvokeDeployTrace(object sender, DeploymentTraceEventArgs arguments)
        {
            DeployTraceUpdated?.Invoke(this, arguments);
        }
    }
}
