/*
 * Caches claims text and groups text for a user Guid.
 */
using System;

namespace BiPortal.Models.Entities
{
    public class UserClaimCache
    {
        public int Id { get; set; }
        public Guid UserId { get; set; }
        public string ClaimsString { get; set; }
        public string Groups { get; set; }
    }
}
