/*
 * Builds the OWIN authentication pipeline. Requests under /api are authenticated only by Azure AD
 * bearer tokens, which may also arrive in the query string. Other requests use cookie sign-in
 * driven by OpenID Connect, and /signalr gets the same bearer setup before SignalR runs. The /api
 * branch is mapped before the cookie and OpenID Connect middleware, so API requests never pass
 * through them; /signalr is mapped afterwards and passes through both first. On sign-in the
 * authorization code is redeemed into a per-user token cache, claims and group-based roles are
 * cached, and a login row is written.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.IdentityModel.Tokens;
using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using Owin;
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Owin.Security.OpenIdConnect;
using Microsoft.Owin.Security.Notifications;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.ActiveDirectory;

namespace BiPortal.Classes.DirectoryServices.Azure
{
    public class AzureConfiguration : IDirectoryConfig
    {
        /// <summary>
        /// Middleware runs in registration order, so the order of the Map and Use calls below
        /// decides which handlers see a request.
        /// </summary>
        public void ConfigureDirectory(IAppBuilder app)
        {
            // Applied to the Graph service root, the same root that the Graph requests in
            // AzureActions are built on.
            HttpUtils.SetConnectionLeaseLifetime(AzureSettings.GraphServiceRoot);
            //
            // API Token Authentication
            //
            app.Map("/api", apiApp =>
            {
                //
                // Query String Authentication Handling
                //
                QueryStringBearerTokens.UseQueryStringBearerValidation(apiApp);

                //
                // API Token Based Authentication
                //
                apiApp.UseWindowsAzureActiveDirectoryBearerAuthentication(
                    new WindowsAzureActiveDirectoryBearerAuthenticationOptions
                    {
                        AuthenticationType = "OAuth2Bearer",
                        Tenant = AzureSettings.Tenant,
                        TokenValidationParameters = new TokenValidationParameters()
                        {
                            ValidAudience = AzureSettings.ClientId
                        },
                    });
            });

            //
            // Use a cookie to temporarily store information about the user signing in.
            //
            app.SetDefaultSignInAsAuthenticationType(CookieAuthenticationDefaults.AuthenticationType);

            //
            // Read a cookie to identify subsequent requests
            //
            app.UseCookieAuthentication(new CookieAuthenticationOptions());

            //
            // Configure the OpenID Connect middleware
            //
            app.UseOpenIdConnectAuthentication(
                new OpenIdConnectAuthenticationOptions
                {
                    ClientId = AzureSettings.ClientId,
                    Authority = AzureSettings.Authority,
                    PostLogoutRedirectUri = AzureSettings.PostLogoutRedirectUri,
                    TokenValidationParameters = new TokenValidationParameters() { RoleClaimType = "roles" },
                    Notifications = new OpenIdConnectAuthenticationNotifications
                    {
                        //
                        // When an Access Code is received:
                        // - use the Active Directory Authentication Library (ADAL) to redeem the access code and get an access token to the Graph.
                        // - cache the token for use by other controllers
                        // - set up the user's application roles and cache the claims
                        //
                        AuthorizationCodeReceived = async (context) =>
                        {
                            // Initialize some objects we'll need
                            var credential = new ClientCredential(AzureSettings.ClientId, AzureSettings.AppKey);
                            // The identity from the validated ID token; claims added to it below
                            // become part of the signed-in ticket.
                            ClaimsIdentity claimsId = context.AuthenticationTicket.Identity;
                            string userObjectID = claimsId.FindFirst(ClaimValues.ObjectIdClaimType).Value;

                            // The token cache is keyed by the user's object id, so the Graph token
                            // redeemed here is stored per user.
                            var authContext = new AuthenticationContext(AzureSettings.Authority, new DbTokenCache(userObjectID));
                            // The redirect URI is the current request URL without its query
                            // string, and it must match the one used in the sign-in request for
                            // the code to be accepted. The token is only placed in the cache, not
                            // used here.
                            AuthenticationResult result = await authContext.AcquireTokenByAuthorizationCodeAsync(
                                context.Code, new Uri(HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Path)), credential, AzureSettings.GraphUrl);

                            // Claims are cached twice: first with an empty group list, then, after
                            // group lookup and role setup, with the added role-flag claim and the
                            // group ids.
                            await ClaimsCacheManagement.StoreClaimsAsync(userObjectID, claimsId.Claims, new List<string>());

                            List<string> groupIds = await ClaimHelper.GetGroups(context.AuthenticationTicket.Identity);
                            await AppRoleManagement.CheckFirstTimeAdmin(userObjectID);
                            RoleTypes roles = await AppRoleManagement.SetupUserCache(groupIds, userObjectID);
                            // The role set is added to the ticket's identity in the text form of
                            // RoleTypes, so it travels with the signed-in identity.
                            claimsId.AddClaim(new Claim(ClaimValues.AppRoleFlagClaimType, roles.ToString()));

                            await ClaimsCacheManagement.StoreClaimsAsync(userObjectID, claimsId.Claims, groupIds);

                            // This step is optional, so any failure is ignored
                            try
                            {
                                await LogUserSignin(userObjectID);
                            }
                            catch (Exception) { }
                        },
                        AuthenticationFailed = (context) =>
                        {
                            // The exception message is escaped because it goes into the query string.
                            context.HandleResponse();
                            // HandleResponse stops the middleware's own failure handling, so this
                            // redirect becomes the response.
                            context.Response.Redirect("/Home/Error?message=" + Uri.EscapeDataString(context.Exception.Message ?? String.Empty));
                            // The handler must return a Task, but has nothing to await.
                            return Task.FromResult(0);
                        }
                    }
                });
            // Registered after the cookie and OpenID Connect middleware, so SignalR requests pass
            // through them before the bearer validation set up here.
            app.Map("/signalr", map =>
            {
                //
                // Query String Authentication Handling
                //
                QueryStringBearerTokens.UseQueryStringBearerValidation(map);

                //
                // API Token Based Authentication
                //
                map.UseWindowsAzureActiveDirectoryBearerAuthentication(
                    new WindowsAzureActiveDirectoryBearerAuthenticationOptions
                    {
                        AuthenticationType = "OAuth2Bearer",
                        Tenant = AzureSettings.Tenant,
                        TokenValidationParameters = new TokenValidationParameters()
                        {
                            ValidAudience = AzureSettings.ClientId
                        },
                    });
                // Run the SignalR pipeline after the authentication token has been processed
                var hubConfiguration = new HubConfiguration
                {
                    Resolver = GlobalHost.DependencyResolver
                };
                // RunSignalR ends this branch; the hubs see the principal set by the bearer
                // middleware above.
                map.RunSignalR(hubConfiguration);
            });
        }

        /// <summary>
        /// Writes one UserLogin usage row stamped with local time and offset. new Guid throws if
        /// the object id is not a GUID, and the caller ignores that failure like any other.
        /// </summary>
        private async Task LogUserSignin(string userObjectID)
        {
            var user = new Guid(userObjectID);
            using (BiPortalDbContext ctx = new BiPortalDbContext())
            {
                var ul = new UsageLog() { Type = LogType.UserLogin, Logged = DateTimeOffset.Now, User = user };
                ctx.UsageLogs.Add(ul);
                await ctx.SaveChangesAsync();
            }
        }
    }
}
