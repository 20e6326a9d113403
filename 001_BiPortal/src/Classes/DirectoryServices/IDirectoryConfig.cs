/*
 * Lets a directory provider configure itself on the OWIN app builder.
 */
using Owin;

namespace BiPortal.Classes.DirectoryServices;

internal interface IDirectoryConfig
{
    void ConfigureDirectory(IAppBuilder app);
}
