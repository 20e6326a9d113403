/*
 * Connector that does nothing: it passes an empty string to the base, and its Run completes
 * immediately.
 */
namespace BiPortal.Classes.Connectors
{
    #region Using Directives

    using System.Threading.Tasks;

    #endregion

    public class NullConnector : Connector
    {
        public NullConnector(int sourceSystemId)
            : base(sourceSystemId, string.Empty)
        {
        }

        public Task Run() => Task.CompletedTask;
    }
}
