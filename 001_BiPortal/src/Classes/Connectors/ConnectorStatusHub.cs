/*
 * Declares a SignalR hub, open only to authorized connections, with typed
 * IConnectorStatusHubClient clients and no server methods.
 */
namespace BiPortal.Classes.Connectors
{
    #region Using Directives

    using Microsoft.AspNet.SignalR;

    using Auth = Microsoft.AspNet.SignalR.AuthorizeAttribute;

    #endregion

    [Auth]
    public class ConnectorStatusHub : Hub<IConnectorStatusHubClient>
    {
        #region Constructor

        public ConnectorStatusHub()
        {
        }

        #endregion
    }
}
