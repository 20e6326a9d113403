/*
 * Directory sign-in challenge and sign-out on an OWIN context; sign-out takes a callback URL.
 */
using BiPortal.Classes.Notifications.Helpers;
using BiPortal.Models;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin;

namespace BiPortal.Classes.DirectoryServices;

internal interface IDirectoryLogin
{
    void SignInChallenge(IOwinContext context);
    void SignOut(IOwinContext context, string callBackUrl);
}
