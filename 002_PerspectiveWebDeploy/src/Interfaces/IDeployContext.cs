/*
 * Declares a connection check by machine name and a site-name listing.
 */
using System.Collections.Generic;

namespace Perspective.WebDeploy.Interfaces
{
    interface IDeployContext
    {
        bool CanConnect(string machineName);
        List<string> GetSiteNames();
    }
}
