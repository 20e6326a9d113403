/*
 * Version string and deployment type that describe an upgrade.
 */
namespace BiPortal.Models.DTOs
{
    public class UpgradeInfo
    {
        public string Version { get; set; }
        public string DeploymentType { get; set; }
    }
}
