using BiPortal.Models;

namespace BiPortal.Classes.Connections
{
    /// <summary>
    /// Class to handle all of the Connection's in BiPortal
    /// </summary>
    public class ConnectionHandler
    {
        /// <summary>
        /// Remove all connections
        /// </summary>
        public static void RemoveConnections()
        {
            // Deletes every row in the Connections table in one SaveChanges call; nothing is
            // filtered, so the table is always empty afterwards on success.
            using (var context = new BiPortalDbContext())
            {
                context.Connections.RemoveRange(context.Connections);
                context.SaveChanges();
            }
        }
    }
}
