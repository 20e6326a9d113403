/*
 * Lists deployment states; the deployers return Succeeded, Extracted or Failed.
 */
namespace Perspective.WebDeploy.SelectionOptions
{
    enum DeploymentStates
    {
        Deploying = 0,
        Succeeded,
        Failed,
        Extracting,
        Extracted
    }
}
