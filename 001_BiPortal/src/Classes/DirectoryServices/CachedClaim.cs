/*
 * Plain holder for a claim's type, value, issuer and original issuer, with no behaviour of its
 * own.
 */
namespace BiPortal.Classes.DirectoryServices
{
    public class CachedClaim
    {
        public string Type { get; set; }
        public string Value { get; set; }
        public string Issuer { get; set; }
        public string OriginalIssuer { get; set; }
    }
}
