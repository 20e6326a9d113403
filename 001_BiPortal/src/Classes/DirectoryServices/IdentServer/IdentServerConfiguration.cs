/*
 * Sets up the OWIN pipeline to authenticate against an IdentityServer authority. Browser users
 * sign in through an OpenID Connect hybrid flow and are kept signed in by a cookie. Requests under
 * /api and /signalr are checked as bearer tokens that must carry the webApi scope. On the code
 * callback, the code is exchanged for tokens, which are added as claims. The user's roles and
 * claims are then cached, and the sign-in is written to the database.
 */
using IdentityModel.Client;
using IdentityServer3.AccessTokenValidation;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.Notifications;
using Microsoft.Owin.Security.OpenIdConnect;
using Microsoft.Owin;
using Owin;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using BiPortal.Models.DTOs;
using BiPortal.Classes.Utils;
using BiPortal.Models.Entities;
using BiPortal.Models;
using BiPortal.Models.Enums;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin.Security;

namespace BiPortal.Classes.DirectoryServices.IdentServer
{
    public class IdentServerConfiguration : IDirectoryConfig
    {
        public void ConfigureDirectory(IAppBuilder app)
        {
            // http://stackoverflow.com/questions/32283409/we-have-an-odd-random-problem-accessing-adfs-with-owin
            HttpUtils.SetConnectionLeaseLifetime(IdentServerSettings.Authority);

            // Mapped before the cookie and OpenID Connect middleware, so /api requests branch off
            // first and never pass through them.
            app.Map("/api",
                apiApp =>
                {
                    // Registered ahead of the token validator in this branch, so it runs first on
                    // each request.
                    QueryStringBearerTokens.UseQueryStringBearerValidation(apiApp);

                    // ValidationEndpoint has each token checked by a call to the authority instead
                    // of locally; tokens without the webApi scope are refused.
                    apiApp.UseIdentityServerBearerTokenAuthentication(
                        new IdentityServerBearerTokenAuthenticationOptions
                        {
                            Authority = IdentServerSettings.Authority,
                            RequiredScopes = new[] { "webApi" },
                            ValidationMode = ValidationMode.ValidationEndpoint,
                            AuthenticationType = "OAuth2Bearer",
                        });
                });

            // Must match the cookie middleware's type, "Cookies", so the OpenID Connect result is
            // signed in to that cookie.
            app.SetDefaultSignInAsAuthenticationType("Cookies");
            app.UseCookieAuthentication(new CookieAuthenticationOptions() { });

            // The hybrid response type returns a code alongside the tokens. The offline_access
            // scope asks for a refresh token from the code exchange below.
            app.UseOpenIdConnectAuthentication(new OpenIdConnectAuthenticationOptions
            {
                ClientId = IdentServerSettings.ClientId,
                Authority = IdentServerSettings.Authority,
                PostLogoutRedirectUri = IdentServerSettings.PostLogoutRedirectUri,
                RedirectUri = IdentServerSettings.RedirectUri,
                ResponseType = "code id_token token",
                Scope = "openid profile email roles offline_access all_claims webApi",
                ClientSecret = IdentServerSettings.ClientSecret,
                SignInAsAuthenticationType = "Cookies",
                TokenValidationParameters = new Microsoft.IdentityModel.Tokens.TokenValidationParameters
                {
                    NameClaimType = "name",
                    RoleClaimType = "role"
                },
                Notifications = new OpenIdConnectAuthenticationNotifications
                {
                    AuthorizationCodeReceived = async context =>
                    {
                        // Claims added to this identity become part of the ticket stored in the
                        // sign-in cookie.
                        var claimsId = context.AuthenticationTicket.Identity;
                        TokenResponse tokenResponse = await GetAuthorizationCodeTokenAsync(context);

                        claimsId.AddClaim(new Claim("id_token", context.ProtocolMessage.IdToken));
                        claimsId.AddClaim(new Claim("accessToken", tokenResponse.AccessToken));
                        // Absolute expiry in Unix milliseconds: with ExpiresIn 3600, it is now
                        // plus 3,600,000 ms.
                        claimsId.AddClaim(new Claim("expiry", DateTimeOffset.Now.AddSeconds(tokenResponse.ExpiresIn).ToUnixTimeMilliseconds().ToString()));
                        claimsId.AddClaim(new Claim("expiresIn", tokenResponse.ExpiresIn.ToString()));
                        claimsId.AddClaim(new Claim("refreshToken", tokenResponse.RefreshToken));

                        // cache the claims based on the user identifier

                        string userId = claimsId.FindFirst(ClaimValues.ObjectIdClaimType).Value;
                        List<string> groupIds = ClaimHelper.GetGroups(context.AuthenticationTicket.Identity);

                        await AppRoleManagement.CheckFirstTimeAdmin(userId);
                        RoleTypes roles =
                            await AppRoleManagement.SetupUserCache(groupIds, userId);

                        // The role flag claim is added before StoreClaimsAsync, so the cached
                        // claims include it.
                        claimsId.AddClaim(new Claim(ClaimValues.AppRoleFlagClaimType, roles.ToString()));

                        await ClaimsCacheManagement.StoreClaimsAsync(userId, claimsId.Claims, groupIds);

                        await LogUserSignin(userId);
                    },
                    AuthenticationFailed = context =>
                    {
                        // HandleResponse stops the middleware's own error handling, so the
                        // redirect to the error page becomes the response. The message is
                        // URL-escaped for the query string.
                        context.HandleResponse();
                        context.Response.Redirect("/Home/Error?message=" + Uri.EscapeDataString(context.Exception.Message ?? String.Empty));
                        return Task.FromResult(0);
                    },

                    RedirectToIdentityProvider = n =>
                    {
                        // if signing out, add the id_token_hint
                        if (n.ProtocolMessage.RequestType == OpenIdConnectRequestType.Logout)
                        {
                            // The hint comes from the id_token claim saved at sign-in. Without
                            // that claim, the logout request is sent with no hint.
                            var idTokenClaim = n.OwinContext.Authentication.User.FindFirst("id_token");

                            if (idTokenClaim != null)
                            {
                                n.ProtocolMessage.IdTokenHint = idTokenClaim.Value;
                            }
                        }

                        return Task.FromResult(0);
                    }
                }
            });

            // Registered after the cookie and OpenID Connect middleware, so /signalr requests pass
            // through them before bearer validation.
            app.Map("/signalr",
                map =>
                {
                    QueryStringBearerTokens.UseQueryStringBearerValidation(map);

                    map.UseIdentityServerBearerTokenAuthentication(
                        new IdentityServerBearerTokenAuthenticationOptions
                        {
                            Authority = IdentServerSettings.Authority,
                            RequiredScopes = new[] { "webApi" },
                            ValidationMode = ValidationMode.ValidationEndpoint,
                            AuthenticationType = "OAuth2Bearer",
                        });

                    // Shares GlobalHost's dependency resolver with the rest of the application.
                    var hubConfiguration = new HubConfiguration { Resolver = GlobalHost.DependencyResolver };
                    map.RunSignalR(hubConfiguration);
                });
        }

        /// <summary>
        /// A single client shared by all token exchanges, rather than a new one per sign-in.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        private async Task<TokenResponse> GetAuthorizationCodeTokenAsync(AuthorizationCodeReceivedNotification context)
        {
            // Redeems the code at the authority's /connect/token endpoint, using the same redirect
            // URI the callback used.
            return await _httpClient.RequestAuthorizationCodeTokenAsync(new AuthorizationCodeTokenRequest
            {
                Address = IdentServerSettings.Authority + "/connect/token",
                ClientId = IdentServerSettings.ClientId,
                ClientSecret = IdentServerSettings.ClientSecret,
                Code = context.Code,
                RedirectUri = context.RedirectUri
            });
        }

        private async Task LogUserSignin(string userObjectID)
        {
            // new Guid throws FormatException on a non-GUID id, which fails the callback after the
            // claims have already been cached.
            var user = new Guid(userObjectID);
            using (var ctx = new BiPortalDbContext())
            {
                var ul = new UsageLog
                {
                    Type = LogType.UserLogin,
                    Logged = DateTimeOffset.Now,
                    User = user
                };
                // Writes one UsageLog row per sign-in and saves it before the context is disposed.
                ctx.UsageLogs.Add(ul);
                await ctx.SaveChangesAsync();
            }
        }
    }
}
