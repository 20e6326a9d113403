/*
 * Carries an API key's id, name, key value, scopes and lifetime, with the expiry held as text.
 */
namespace BiPortal.Models.DTOs
{
    public class ApiKeyDTO
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string AuthKey { get; set; }
        public string Scopes { get; set; }
        public int Lifetime { get; set; }
        public string Expiry { get; set; }
    }
}
