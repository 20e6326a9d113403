using System.Threading.Tasks;

namespace BiPortal.Classes.Connectors;

/// <summary>
/// Defines Client-side methods that will be dynamically made available in the .NET backend hub
/// </summary>
public interface IConnectorStatusHubClient
{
    /// <summary>
    /// Client-side method that proxies sending a sync status message to target clients.
    /// </summary>
    /// <param name="sourceSystemId"></param>
    /// <param name="syncMessage"></param>
    /// <returns></returns>
    Task SyncMessage(int sourceSystemId, string syncMessage);

    /// <summary>
    /// Client-side method that proxies changing the status of a sync.
    /// </summary>
    /// <param name="sourceSystemId"></param>
    /// <param name="syncStatus"></param>
    Task SyncStatusChanged(int sourceSystemId, string syncStatus);
}
