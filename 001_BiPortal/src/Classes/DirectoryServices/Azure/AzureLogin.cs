/*
 * Starts and ends OpenID Connect sign-in for an OWIN request. A challenge sends the user to the
 * identity provider and back to the site root. Sign-out clears both the OpenID Connect and the
 * cookie sessions.
 */
using System.Web;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.OpenIdConnect;
using Owin;

namespace BiPortal.Classes.DirectoryServices.Azure
{
  public class AzureLogin : IDirectoryLogin
  {
    public void SignInChallenge(IOwinContext context)
    {
      context.Authentication.Challenge(
        new AuthenticationProperties { RedirectUri = "/" },
        OpenIdConnectAuthenticationDefaults.AuthenticationType);
    }

    public void SignOut(IOwinContext context, string callBackUrl)
    {
      context.Authentication.SignOut(
        new AuthenticationProperties{ RedirectUri = callBackUrl },
        OpenIdConnectAuthenticationDefaults.AuthenticationType,
        CookieAuthenticationDefaults.AuthenticationType);
    }
  }
}
