/*
 * Carries the result of a token refresh: an error flag with HTTP status, reason and error text, or
 * the access token, refresh token, type and expiry numbers.
 */
using System.Net;

namespace BiPortal.Models.DTOs
{
    public class RefreshTokenResponse
    {
        public HttpStatusCode HttpErrorStatusCode { get; set; }
        public string HttpErrorReason { get; set; }
        public string AccessToken { get; set; }
        public string Error { get; set; }
        public bool IsError { get; set; }
        public long Expiry { get; set; }
        public string TokenType { get; set; }
        public string RefreshToken { get; set; }
        public long ExpiresIn { get; set; }
    }
}
