/*
 * Sets up the global Serilog logger from application settings and writes one entry to confirm it.
 */
using System;
using System.Web;
using Serilog;

namespace BiPortal.Classes.Utils
{
    public class Logging
    {
        internal static void ConfigureLogger()
        {
            // This is set before the settings are read. It points to a Logs folder under the
            // application base directory.
            Environment.SetEnvironmentVariable("LOGBASEDIR", AppDomain.CurrentDomain.BaseDirectory + "\\" + "Logs");

            Log.Logger = new Serilog.LoggerConfiguration()
                .ReadFrom.AppSettings()
                .CreateLogger();

            Log.Logger.Information("Log enabled");
        }
    }

}
