/*
 * Holds a claim reduced to three strings: its Type, Issuer and Value.
 */
namespace BiPortal.Models.DTOs
{
    public class SimplifiedClaim
    {
        public string Type { get; set; }
        public string Issuer { get; set; }
        public string Value { get; set; }
    }
}
