/*
 * Stores OAuth settings for a proxy target and caches the last access token with its type and
 * expiry.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace BiPortal.Models.Entities
{
    public class OAuthProxy : SourcedRecord
    {
        public string Title { get; set; }
        public string AuthorityUri { get; set; }
        public string AppId { get; set; }
        public string ResourceUri { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        public string AccessToken { get; set; }
        public string AccessTokenType { get; set; }

        public bool ClientSideAccessible { get; set; }
        public DateTimeOffset? ExpiresOn { get; set; }

        /// <summary>
        /// True only when AccessToken differs from the empty string and ExpiresOn is set and later
        /// than now. A token that expired a minute ago gives false.
        /// </summary>
        [NotMapped]
        public bool HasValidCachedToken
        {
            get
            {
                return AccessToken != String.Empty && ExpiresOn != null && ExpiresOn > DateTimeOffset.Now;
            }
        }
    }
}
