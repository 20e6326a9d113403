// Stands in for the licence server that LicenseValidator asks about the stored keys; that server
// is not here. This stand-in always refuses: no key, setting, date or start makes a licence valid.
namespace BiPortal.Classes.Licensing
{
    internal static class LicenceServer
    {
        internal static LicenceResult Validate(LicenceRequest request)
        {
            return new LicenceResult { Valid = false, Message = "The licence server refused the licence: no licence server is available." };
        }
    }
}
