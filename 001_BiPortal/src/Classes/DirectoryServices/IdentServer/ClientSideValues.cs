/*
 * Reads the access token, refresh token, expiry and expires-in values of the current principal
 * from claims with those names, and returns them as raw strings.
 */
using System.Security.Claims;

namespace BiPortal.Classes.DirectoryServices.IdentServer
{
    public class ClientSideValues
    {
        public static string AccessToken
        {
            get
            {
                var claimsId = ClaimsPrincipal.Current.Identity as ClaimsIdentity;

                // Every getter throws NullReferenceException when the claim is absent or the
                // current identity is not a ClaimsIdentity, because FindFirst or the cast then
                // yields null.
                return claimsId.FindFirst("accessToken").Value;
            }
        }


        public static string RefreshToken
        {
            get
            {
                var claimsId = ClaimsPrincipal.Current.Identity as ClaimsIdentity;

                return claimsId.FindFirst("refreshToken").Value;
            }
        }

        public static string Expiry 
        {
            get
            {
                var claimsId = ClaimsPrincipal.Current.Identity as ClaimsIdentity;

                return claimsId.FindFirst("expiry").Value;
            }
        }

        public static string ExpiresIn
        {
            get
            {
                var claimsId = ClaimsPrincipal.Current.Identity as ClaimsIdentity;

                return claimsId.FindFirst("expiresIn").Value;
            }
        }
    }
}
