/*
 * Settings for a Power BI source: tenant, application and credential fields, per-asset import
 * switches, and the auth mode, which defaults to Ropc with empty secret and Key Vault names.
 */
using BiPortal.Classes.DirectoryServices.Azure;

namespace BiPortal.Classes.Connectors.Pbi
{
    public class PbiConfiguration
    {
        public string TenantId { get; set; }
        public string ApplicationId { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool ImportDashboards { get; set; }
        public bool ImportReports { get; set; }
        public bool ImportDatasets { get; set; }
        public bool ImportQnA { get; set; }
        public bool ImportTiles { get; set; }
        public bool ImportAppDashboards { get; set; }
        public bool ImportAppReports { get; set; }
        public bool ImportAppTiles { get; set; }
        /// <summary>
        /// True if any workspace import flag is set; for example, with only ImportTiles set this is
        /// true while ShouldGetApps stays false.
        /// </summary>
        public bool ShouldGetWorkspaces => ImportDashboards || ImportReports || ImportDatasets || ImportQnA || ImportTiles;
        /// <summary>
        /// True if any of the three app import flags is set, independent of the workspace flags.
        /// </summary>
        public bool ShouldGetApps => ImportAppDashboards || ImportAppReports || ImportAppTiles;
        public AzureAuthType AuthType { get; set; } = AzureAuthType.Ropc;
        public string Secret { get; set; } = string.Empty;
        public string VaultUri { get; set; } = string.Empty;
        public string SecretName { get; set; } = string.Empty;
        public string CertificateName { get; set; } = string.Empty;
    }
}
