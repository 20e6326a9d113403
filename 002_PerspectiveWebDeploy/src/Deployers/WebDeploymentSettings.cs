/*
 * Bundles what DeployToWebsite needs for one deployment: the target, paths, credentials and the
 * working parameters. Values are set once in the constructor and have private setters.
 * WorkingSyncParams is an internal field holding a reference to the caller's collection, so later
 * changes to it are seen by the deployment. ExtractPath is read for .NET Core and PackagePath
 * otherwise.
 */
using System.Collections.ObjectModel;
using Microsoft.Web.Deployment;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Perspective.WebDeploy.Config;
using Perspective.WebDeploy.Params;
using DeploymentTarget = Perspective.WebDeploy.Config.DeploymentTarget;
using Perspective.WebDeploy.SelectionOptions;
using Perspective.WebDeploy.Classes;
using Perspective.WebDeploy.SyncParams;

namespace Perspective.WebDeploy.Deployers
{
    internal class WebDeploymentSettings
    {
        internal DeploymentTarget Target { get; private set; }
        /// <summary>
        /// These string.Empty defaults are always replaced by the constructor, which may store
        /// null.
        /// </summary>
        internal string ExtractPath { get; private set; } = string.Empty;
        internal string Destination { get; private set; } = string.Empty;
        internal string LoginName { get; private set; } = string.Empty;
        /// <summary>
        /// LoginName and Password are sent only for Azure; OnPremises uses NTLM without them.
        /// </summary>
        internal string Password { get; private set; } = string.Empty;
        internal string PackagePath { get; private set; } = string.Empty;
        internal ObservableCollection<WorkingParameter> WorkingSyncParams;

        internal WebDeploymentSettings(DeploymentTarget target, ObservableCollection<WorkingParameter> workingSyncParams, string extractPath, string packagePath, string destination, string loginName, string passWord)
        {
            Target = target;
            WorkingSyncParams = workingSyncParams;
            ExtractPath = extractPath;
            Destination = destination;
            LoginName = loginName;
            Password = passWord;
            PackagePath = packagePath;
        }
    }
}
