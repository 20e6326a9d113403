/*
 * Exposes the configured deployment kind as its enum's integer value, parsed on each read from the
 * DeploymentType setting.
 */
using System.Configuration;
using BiPortal.Classes.Utils;

namespace BiPortal.Classes.DirectoryServices
{
    public class DirectorySettings
    {
        private static string deploymentType = ConfigurationManager.AppSettings["DeploymentType"];
        public static int DeploymentType => (int)deploymentType.ParseEnum<DeploymentTypes>();
    }
}
