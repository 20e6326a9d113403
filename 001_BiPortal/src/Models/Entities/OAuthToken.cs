/*
 * Stores a serialized token cache for each user, keyed by user id, with its last write time.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace BiPortal.Models.Entities
{
    public class OAuthToken
    {
        [Key]
        public Guid UserId { get; set; }
        public byte[] CacheBytes { get; set; }
        public DateTime LastWrite { get; set; }
    }
}
