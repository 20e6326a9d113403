/*
 * Identity deployment kinds: Azure, IdentServer or Adfs; Azure is the default.
 */
namespace BiPortal.Classes.DirectoryServices;

public enum DeploymentTypes
{
    Azure,
    IdentServer,
    Adfs
}
