/*
 * Holds one API key record: its name, secret AuthKey, scopes, expiry date and a ShowAuthKey flag.
 */
using System;
using BiPortal.Models.Enums;

namespace BiPortal.Models.Entities
{
    public class ApiKey
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string AuthKey { get; set; }
        public ApiScope Scopes { get; set; }
        public DateTime ExpiryDate { get; set; }
        public bool ShowAuthKey { get; set; }
    }
}
