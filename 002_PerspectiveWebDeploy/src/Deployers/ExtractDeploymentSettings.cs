/*
 * Carries the package file to read and the folder to extract it into for ExtractNetPackage.
 */
namespace Perspective.WebDeploy.Deployers
{
    internal class ExtractDeploymentSettings
    {
        internal string PackagePath { get; set; }

        internal string ExtractPath { get; set; }

        internal ExtractDeploymentSettings(string packagePath, string extractPath)
        {
            PackagePath = packagePath;
            ExtractPath = extractPath;
        }
    }
}
