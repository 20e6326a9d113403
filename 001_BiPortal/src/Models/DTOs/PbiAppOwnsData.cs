/*
 * Groups an application id, tenant id, username, password and a Name into one settings object.
 */
namespace BiPortal.Models.DTOs
{
    public class PbiAppOwnsData
    {
        public string ApplicationId { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string TenantId { get; set; }
        public string Name { get; set; }
    }
}
