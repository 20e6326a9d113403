/*
 * Reads the ADFS metadata address and realm from app settings once, when the class is first used.
 * MissingConfig is true only when both values are null or empty, not when just one is.
 */
using System.Configuration;

namespace BiPortal.Classes.DirectoryServices.Adfs
{
    public class AdfsSettings
    {
        private static string adfsMetadata = ConfigurationManager.AppSettings["ADFSMetadata"];
        private static string wtrealm = ConfigurationManager.AppSettings["Wtrealm"];

        internal static bool MissingConfig { get { return (string.IsNullOrEmpty(adfsMetadata) && string.IsNullOrEmpty(wtrealm)); } }       
        
        internal static string AdfsMetadata { get { return adfsMetadata; } }
        internal static string Wtrealm { get { return wtrealm; } }
    }
}
