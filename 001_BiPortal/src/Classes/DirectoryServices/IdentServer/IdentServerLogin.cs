/*
 * Starts and ends IdentServer sessions through OWIN. Sign-in challenges the OpenIdConnect scheme
 * and returns to the site root. Sign-out clears both the OpenIdConnect and Cookies schemes, then
 * redirects to the caller's URL.
 */
using Microsoft.Owin;

namespace BiPortal.Classes.DirectoryServices.IdentServer
{
    public class IdentServerLogin : IDirectoryLogin
    {
        public void SignInChallenge(IOwinContext context)
        {
            context.Authentication.Challenge(new Microsoft.Owin.Security.AuthenticationProperties { RedirectUri = "/" },
                "OpenIdConnect");
        }

        public void SignOut(IOwinContext context, string callBackUrl)
        {
            context.Authentication.SignOut(new Microsoft.Owin.Security.AuthenticationProperties { RedirectUri = callBackUrl },
                    "OpenIdConnect", "Cookies");
        }
    }
}
