/*
 * Starts and ends federated sign-in through OWIN. The challenge targets the Federation scheme and
 * returns the user to the site root. Sign-out clears both the Federation and Cookies schemes and
 * then redirects to the given callback URL.
 */
using System.Web;
using BiPortal.Classes.DirectoryServices;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.WsFederation;

namespace BiPortal.Classes.DirectoryServices.Adfs
{
    public class AdfsLogin : IDirectoryLogin
    {        
        public void SignInChallenge(IOwinContext context)
        { 
            context.Authentication.Challenge
                    (
                    new AuthenticationProperties { RedirectUri = "/" },
                    "Federation"
                    );
        }

        public void SignOut(IOwinContext context, string callBackUrl)
        {            
            context.Authentication.SignOut(new AuthenticationProperties { RedirectUri = callBackUrl }, "Federation", "Cookies");            
        }
    }
}
