/*
 * Names where a package is deployed; None makes GetBaseOptions show an error and kill the process.
 */
namespace Perspective.WebDeploy.Config
{
    public enum DeploymentTarget
    {
        None = 0,
        Azure,
        OnPremises
    }
}
