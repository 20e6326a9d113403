using BiPortal.Classes.DirectoryServices;
using Microsoft.Data.SqlClient;
using System.Data.Entity;
using System.Data.Entity.SqlServer;

namespace BiPortal.Models.Extensions
{
    /// <summary>
    /// Registers Microsoft.Data.SqlClient as the EF6 provider under its invariant name, so the
    /// connection string provider name must match it.
    /// </summary>
    public class MicrosoftPublishDbConfiguration : DbConfiguration
    {
        /// <summary>
        /// Configures EF6 to use the Microsoft.Data.SqlClient library when connecting to a SqlServer database.
        /// On Azure we have to opt in to the MicrosoftSqlAzureExecutionStrategy, as the default strategy just retries immediately
        /// which is not appropriate for networks with changable latency like the internet.
        /// 
        /// This must be defined manually as EF6 relies on <code>ConfigurationManager.ProviderServices</code> being picked up from the app.config
        /// and so can't be set up programatically.
        /// </summary>
        public MicrosoftPublishDbConfiguration()
        {
            Serilog.Log.Logger.Information("Configuring EF6 to use Microsoft.Data.SqlClient");

            SetProviderFactory("Microsoft.Data.SqlClient", SqlClientFactory.Instance);
            SetProviderServices("Microsoft.Data.SqlClient", MicrosoftSqlProviderServices.Instance);

            // The Azure retrying strategy is registered only when the database is hosted on Azure;
            // otherwise EF keeps its default strategy.
            if (DirectoryServicesFactory.IsDbHostedOnAzure)
            {
                SetExecutionStrategy("Microsoft.Data.SqlClient", () => new MicrosoftSqlAzureExecutionStrategy());
                Serilog.Log.Logger.Information("Database is hosted in azure, applying MicrosoftSqlAzureExecutionStrategy");
            }
            else
            {
                Serilog.Log.Logger.Information("Database is not hosted in azure, will not apply MicrosoftSqlAzureExecutionStrategy");
            }

        }
    }
}
