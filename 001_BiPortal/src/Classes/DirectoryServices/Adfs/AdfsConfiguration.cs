using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using Microsoft.Owin.Host.SystemWeb;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.Notifications;
using Microsoft.Owin.Security.WsFederation;
using Owin;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using Microsoft.IdentityModel.Protocols.WsFederation;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Security;

namespace BiPortal.Classes.DirectoryServices.Adfs
{
    /// <summary>
    /// Sets up cookie sign-in with WS-Federation against the configured metadata, then maps SignalR
    /// after the auth middleware so hub calls see the signed-in identity.
    /// </summary>
    public class AdfsConfiguration : IDirectoryConfig
    {
        public void ConfigureDirectory(IAppBuilder app)
        {
            app.SetDefaultSignInAsAuthenticationType("Cookies");
            app.UseCookieAuthentication(new CookieAuthenticationOptions());
            app.UseWsFederationAuthentication(
                new WsFederationAuthenticationOptions
                {
                    Wtrealm = AdfsSettings.Wtrealm,
                    MetadataAddress = AdfsSettings.AdfsMetadata,
                    TokenValidationParameters = new Microsoft.IdentityModel.Tokens.TokenValidationParameters
                    {
                        RoleClaimType = "roles"
                    },
                    Notifications = new WsFederationAuthenticationNotifications
                    {                        
                                                                            
                        SecurityTokenValidated = async context =>
                        {
                            // GO and get the app role flag from the AppRolesCache and set the user's claims accordingly
                            ClaimsIdentity claimsId = context.AuthenticationTicket.Identity;                            
                            // The ImmutableID claim is base64 GUID bytes; decoding here gives the
                            // same user id string used in the role cache and the usage log.
                            string encodedObjectId = claimsId.FindFirst(ClaimValues.ObjectIdClaimType).Value;
                            string userId = ClaimHelper.DecodeObjectId(encodedObjectId);
                            List<string> groupIds = ClaimHelper.GetGroups(context.AuthenticationTicket.Identity);

                            // Enable hooking into this from other spots of the application
                            await AppRoleManagement.CheckFirstTimeAdmin(userId);

                            // Moved this over to its own static so that a refresh can be called on any ADFS metadata change plus being able to setup 
                            // the user's claims noncontextually from the request / response pipeline.
                            RoleTypes roles = await AppRoleManagement.SetupUserCache(groupIds, userId);
                            // Adds the role flag as a claim so later requests can read it from the
                            // cookie without querying the database.
                            claimsId.AddClaim(new Claim(ClaimValues.AppRoleFlagClaimType, roles.ToString()));



                            // Stores the claims only after the role claim is added, so the cache
                            // includes it.
                            await ClaimsCacheManagement.StoreClaimsAsync(userId, claimsId.Claims, groupIds);

                            // Store a log as the user has logged in
                            await LogUserSignin(userId);
                        },
                    AuthenticationFailed = context =>
                    {
                        context.HandleResponse();
                        // The exception message is escaped because it goes into the query string.
                        context.Response.Redirect("/Home/Error?message=" + Uri.EscapeDataString(context.Exception.Message ?? String.Empty));
                        return Task.FromResult(0);
                    }
                    }
                });  
            
            

            // Replaces Owin Startup config class
            app.MapSignalR();
        }

        /// <summary>
        /// Writes one UserLogin usage row per successful token validation, stamped with local
        /// server time and offset.
        /// </summary>
        private async Task LogUserSignin(string userObjectID)
        {
            Guid user = new Guid(userObjectID);
            using (BiPortalDbContext ctx = new BiPortalDbContext())
            {
                UsageLog ul = new UsageLog()
                {
                    Type = LogType.UserLogin,
                    Logged = DateTimeOffset.Now,
                    User = user
                };
                ctx.UsageLogs.Add(ul);
                await ctx.SaveChangesAsync();
            }
        }
    }
}
