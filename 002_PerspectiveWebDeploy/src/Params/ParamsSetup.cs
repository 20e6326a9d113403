/*
 * Builds the editable list of deploy parameters: one WorkingParameter for each parameter declared
 * in the web deploy package. For .NET Core builds it also adds an IIS application-name parameter
 * built here and one parameter for each configured NetCore setting. The application-name parameter
 * is hidden and set to the target site name, so the user does not edit it. WorkingParameter turns
 * package parameter names into shorter display names and descriptions.
 */
using Microsoft.Web.Deployment;
using Perspective.WebDeploy.Config;
using Perspective.WebDeploy.SyncParams;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Perspective.WebDeploy.Params
{
    internal class ParamsSetup
    {
        private string SiteName { get; set; }
        private string PackagesPath { get; set; }

        internal ParamsSetup(string packagesPath, string siteName)
        {
            SiteName = siteName;
            PackagesPath = packagesPath;
        }

        internal List<WorkingParameter> GetParams()
        {
            var parameters = GetSyncParams();
            if (AppConfig.NetVersion == Config.NetVersion.Core)
            {
                // NetCore settings are appended after the package parameters, so they come last in
                // the list.
                parameters.AddRange(GetNetCoreParams());
            }

            return parameters;
        }

        private List<WorkingParameter> GetSyncParams()
        {
            List<WorkingParameter> workingParams = new List<WorkingParameter>();

            // The package at PackagesPath is opened only to read its declared parameters, and the
            // object is disposed after they are copied.
            using (DeploymentObject deploymentObject = DeploymentManager.CreateObject(DeploymentWellKnownProvider.Package, PackagesPath, new DeploymentBaseOptions()))
            {
                deploymentObject.SyncParameters.ToList().ForEach(x =>
                {
                    workingParams.Add(GetWorkingParam(x));
                });

                if (AppConfig.NetVersion == Config.NetVersion.Core)
                {
                    // Whatever default is given here, GetWorkingParam matches this name, hides the
                    // parameter and replaces its value with SiteName.
                    DeploymentSyncParameter siteNameParam = new DeploymentSyncParameter("IIS Web Application Name",
                                                                "Full site path where you want to install your application (for example, Default Web Site/Application).",
                                                        "Default Web Site/BiPortal_deploy",
                                                        "IisApp"
                                                        ); ;

                    workingParams.Add(GetWorkingParam(siteNameParam));
                }
            }

            return workingParams;

        }

        private List<WorkingParameter> GetNetCoreParams()
        {
            List<WorkingParameter> output = new List<WorkingParameter>();
            NetCoreSettings settings = new NetCoreSettings();

            foreach (NetCoreSetting setting in settings.ItemElements)
            {
                WorkingParameter newParam = new WorkingParameter(setting);
                output.Add(newParam);
            }

            return output;
        }

        private WorkingParameter GetWorkingParam(DeploymentSyncParameter syncParam)
        {
            WorkingParameter param = new WorkingParameter(syncParam);
            // The name match is exact and case-sensitive. Every other parameter stays visible with
            // its package default.
            if (param.Name == "IIS Web Application Name")
            {
                param.Visible = false;
                param.Value = SiteName;
            }

            return param;
        }
    }

    public class WorkingParameter
    {
        public string OriginalName { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public string Description { get; set; }
        public string Value { get; set; }
        public bool Editable { get; set; }
        public bool Visible { get; set; }
        public ParamType ParamType { get; set; }


        public WorkingParameter(DeploymentSyncParameter syncParam)
        {
            ParamType = ParamType.SyncParam;
            Path = string.Empty;
            OriginalName = syncParam.Name;
            // Removing the suffix lets the name match the web.config connectionStrings name read
            // in IisContext. For example, MyDb-Web.config Connection String becomes MyDb.
            Name = syncParam.Name.Replace("-Web.config Connection String", string.Empty);
            // The DatabasePublish check must come first because those names also contain the
            // general suffix. For example, MyDb_DatabasePublish-Web.config Connection String
            // becomes Name MyDb_DatabasePublish with the upgrade description.
            if (syncParam.Name.Contains("_DatabasePublish-Web.config Connection String"))
            {
                Description = $"Application upgrade connection string";
            }
            else if (syncParam.Name.Contains("-Web.config Connection String"))
            {
                Description = $"Application runtime connection string";
            }
            else
            {
                // Other parameters use their Name as the description when the package gives none.
                Description = string.IsNullOrEmpty(syncParam.Description) ? Name : syncParam.Description;
            }


            Value = syncParam.DefaultValue;
            Editable = true;
            Visible = true;
        }

        public WorkingParameter(NetCoreSetting ncs)
        {
            ParamType = ParamType.NetCoreParam;
            OriginalName = ncs.Title;
            Name = ncs.Title;
            Description = ncs.Description;
            // Only NetCore parameters carry a Path, which is used for the appsettings.json lookup.
            Path = ncs.Path;
            Value = ncs.Default;
            Editable = true;
            Visible = true;
        }
    }
}
