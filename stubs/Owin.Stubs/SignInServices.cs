// Stands in for the sign-in services' OWIN middleware: Microsoft.Owin.Security (default sign-in type),
// .OpenIdConnect (Azure AD, identity server), .WsFederation (ADFS), .ActiveDirectory (Azure AD bearer
// tokens), .Notifications and IdentityServer3.AccessTokenValidation. Plain stand-ins: the sign-in
// services are not here. A challenge for WS-Federation or OpenID Connect answers a page that takes the
// user's claims as typed (nothing is checked against a directory); posting it raises the directory
// configuration's own notifications and signs the identity in. Bearer-token validation adds nothing.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using IdentityServer3.AccessTokenValidation;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Protocols.WsFederation;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.ActiveDirectory;
using Microsoft.Owin.Security.Notifications;
using Microsoft.Owin.Security.OpenIdConnect;
using Microsoft.Owin.Security.WsFederation;

namespace Microsoft.Owin.Security.Notifications
{
    public class BaseNotification<TOptions>
    {
        public IOwinContext OwinContext { get; set; }
        public OwinResponse Response => OwinContext.Response;
        internal bool HandledResponse { get; private set; }
        public void HandleResponse() => HandledResponse = true;
    }

    public class AuthenticationFailedNotification<TMessage, TOptions> : BaseNotification<TOptions>
    {
        public Exception Exception { get; set; }
    }

    public class SecurityTokenValidatedNotification<TMessage, TOptions> : BaseNotification<TOptions>
    {
        public AuthenticationTicket AuthenticationTicket { get; set; }
    }

    public class RedirectToIdentityProviderNotification<TMessage, TOptions> : BaseNotification<TOptions>
    {
        public TMessage ProtocolMessage { get; set; }
    }

    public class AuthorizationCodeReceivedNotification : BaseNotification<OpenIdConnectAuthenticationOptions>
    {
        public AuthenticationTicket AuthenticationTicket { get; set; }
        public string Code { get; set; }
        public OpenIdConnectMessage ProtocolMessage { get; set; }
        public string RedirectUri { get; set; }
    }
}

namespace Microsoft.Owin.Security.OpenIdConnect
{
    public static class OpenIdConnectAuthenticationDefaults
    {
        public const string AuthenticationType = "OpenIdConnect";
    }

    public class OpenIdConnectAuthenticationOptions
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string Authority { get; set; }
        public string RedirectUri { get; set; }
        public string PostLogoutRedirectUri { get; set; }
        public string ResponseType { get; set; }
        public string Scope { get; set; }
        public string SignInAsAuthenticationType { get; set; }
        public TokenValidationParameters TokenValidationParameters { get; set; }
        public OpenIdConnectAuthenticationNotifications Notifications { get; set; }
    }

    public class OpenIdConnectAuthenticationNotifications
    {
        public Func<AuthorizationCodeReceivedNotification, Task> AuthorizationCodeReceived { get; set; }
        public Func<AuthenticationFailedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>, Task> AuthenticationFailed { get; set; }
        public Func<RedirectToIdentityProviderNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>, Task> RedirectToIdentityProvider { get; set; }
    }
}

namespace Microsoft.Owin.Security.WsFederation
{
    public class WsFederationAuthenticationOptions
    {
        public string Wtrealm { get; set; }
        public string MetadataAddress { get; set; }
        public TokenValidationParameters TokenValidationParameters { get; set; }
        public WsFederationAuthenticationNotifications Notifications { get; set; }
    }

    public class WsFederationAuthenticationNotifications
    {
        public Func<SecurityTokenValidatedNotification<WsFederationMessage, WsFederationAuthenticationOptions>, Task> SecurityTokenValidated { get; set; }
        public Func<AuthenticationFailedNotification<WsFederationMessage, WsFederationAuthenticationOptions>, Task> AuthenticationFailed { get; set; }
    }
}

namespace Microsoft.Owin.Security.ActiveDirectory
{
    public class WindowsAzureActiveDirectoryBearerAuthenticationOptions
    {
        public string AuthenticationType { get; set; }
        public string Tenant { get; set; }
        public TokenValidationParameters TokenValidationParameters { get; set; }
    }
}

namespace IdentityServer3.AccessTokenValidation
{
    public enum ValidationMode
    {
        ValidationEndpoint
    }

    public class IdentityServerBearerTokenAuthenticationOptions
    {
        public string Authority { get; set; }
        public IEnumerable<string> RequiredScopes { get; set; }
        public ValidationMode ValidationMode { get; set; }
        public string AuthenticationType { get; set; }
    }
}

namespace Owin
{
    public static class SignInServiceExtensions
    {
        internal const string DefaultSignInAsAuthenticationTypeKey = "Microsoft.Owin.Security.Constants.DefaultSignInAsAuthenticationType";

        public static void SetDefaultSignInAsAuthenticationType(this IAppBuilder app, string authenticationType) =>
            app.Properties[DefaultSignInAsAuthenticationTypeKey] = authenticationType;

        /// <summary>
        /// The posted code and id token reach AuthorizationCodeReceived in its protocol message; on
        /// sign-out RedirectToIdentityProvider gets a logout message before the redirect to its
        /// PostLogoutRedirectUri.
        /// </summary>
        public static IAppBuilder UseOpenIdConnectAuthentication(this IAppBuilder app, OpenIdConnectAuthenticationOptions options)
        {
            var notifications = options.Notifications ?? new OpenIdConnectAuthenticationNotifications();
            return SignInStandIn.Use(app, OpenIdConnectAuthenticationDefaults.AuthenticationType, options.SignInAsAuthenticationType, options.TokenValidationParameters, true,
                async (context, ticket, form) =>
                {
                    var notification = new AuthorizationCodeReceivedNotification
                    {
                        OwinContext = context,
                        AuthenticationTicket = ticket,
                        Code = form["code"],
                        ProtocolMessage = new OpenIdConnectMessage { Code = form["code"], IdToken = form["id_token"] },
                        RedirectUri = options.RedirectUri
                    };
                    if (notifications.AuthorizationCodeReceived != null) await notifications.AuthorizationCodeReceived(notification);
                    return notification.HandledResponse;
                },
                async (context, exception) =>
                {
                    var notification = new AuthenticationFailedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions> { OwinContext = context, Exception = exception };
                    if (notifications.AuthenticationFailed != null) await notifications.AuthenticationFailed(notification);
                    return notification.HandledResponse;
                },
                async (context, redirectUri) =>
                {
                    var message = new OpenIdConnectMessage { RequestType = OpenIdConnectRequestType.Logout, PostLogoutRedirectUri = redirectUri ?? options.PostLogoutRedirectUri };
                    var notification = new RedirectToIdentityProviderNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions> { OwinContext = context, ProtocolMessage = message };
                    if (notifications.RedirectToIdentityProvider != null) await notifications.RedirectToIdentityProvider(notification);
                    // The real middleware sends the user to the authority's end-session endpoint
                    // with this post-logout address. This stub redirects straight to the address
                    // itself.
                    if (!notification.HandledResponse) context.Response.Redirect(message.PostLogoutRedirectUri);
                });
        }

        /// <summary>The posted claims reach SecurityTokenValidated; sign-out goes back to the given RedirectUri.</summary>
        public static IAppBuilder UseWsFederationAuthentication(this IAppBuilder app, WsFederationAuthenticationOptions options)
        {
            var notifications = options.Notifications ?? new WsFederationAuthenticationNotifications();
            return SignInStandIn.Use(app, "Federation", null, options.TokenValidationParameters, false,
                async (context, ticket, form) =>
                {
                    var notification = new SecurityTokenValidatedNotification<WsFederationMessage, WsFederationAuthenticationOptions> { OwinContext = context, AuthenticationTicket = ticket };
                    if (notifications.SecurityTokenValidated != null) await notifications.SecurityTokenValidated(notification);
                    return notification.HandledResponse;
                },
                async (context, exception) =>
                {
                    var notification = new AuthenticationFailedNotification<WsFederationMessage, WsFederationAuthenticationOptions> { OwinContext = context, Exception = exception };
                    if (notifications.AuthenticationFailed != null) await notifications.AuthenticationFailed(notification);
                    return notification.HandledResponse;
                },
                (context, redirectUri) =>
                {
                    // The real WS-Federation middleware first redirects to the identity provider's
                    // sign-out before coming back. This stub redirects directly to the given
                    // address, or to the site root.
                    context.Response.Redirect(redirectUri ?? "/");
                    return Task.CompletedTask;
                });
        }

        /// <summary>
        /// Adds no middleware, so bearer tokens are never validated and no identity comes from an
        /// Authorization header, unlike the real extension, which registers JWT bearer validation
        /// for the tenant.
        /// </summary>
        public static IAppBuilder UseWindowsAzureActiveDirectoryBearerAuthentication(this IAppBuilder app, WindowsAzureActiveDirectoryBearerAuthenticationOptions options) => app;

        /// <summary>
        /// Adds no middleware, so access tokens are never validated and no identity comes from
        /// them, unlike the real IdentityServer3 extension, which validates tokens against the
        /// authority.
        /// </summary>
        public static IAppBuilder UseIdentityServerBearerTokenAuthentication(this IAppBuilder app, IdentityServerBearerTokenAuthenticationOptions options) => app;
    }

    /// <summary>
    /// The sign-in middleware of one authentication type: answers its challenge with the stand-in
    /// page, takes that page's post at /signin-{type}, and acts on a sign-out of its type.
    /// </summary>
    internal static class SignInStandIn
    {
        public static IAppBuilder Use(IAppBuilder app, string authenticationType, string signInAsAuthenticationType, TokenValidationParameters validation, bool asksForCode,
            Func<IOwinContext, AuthenticationTicket, NameValueCollection, Task<bool>> tokenReceived,
            Func<IOwinContext, Exception, Task<bool>> authenticationFailed,
            Func<IOwinContext, string, Task> signedOut)
        {
            string callbackPath = "/signin-" + authenticationType.ToLowerInvariant();
            string signInAs = signInAsAuthenticationType
                ?? (app.Properties.TryGetValue(SignInServiceExtensions.DefaultSignInAsAuthenticationTypeKey, out object type) ? (string)type : null);
            validation = validation ?? new TokenValidationParameters();
            return app.Use(async (context, next) =>
            {
                if (context.Request.Method == "POST" && context.Request.Path == callbackPath)
                {
                    NameValueCollection form;
                    using (var reader = new StreamReader(context.Request.Body))
                        form = OwinRequest.ParseUrlEncoded(await reader.ReadToEndAsync());
                    await SignInAsync(context, form);
                    return;
                }

                await next();

                var env = context.Environment;
                if (context.Response.StatusCode == 401 && env.TryGetValue(AuthenticationManager.ChallengeKey, out object c)
                    && c is Tuple<string[], AuthenticationProperties> challenge && challenge.Item1.Contains(authenticationType))
                    await WritePageAsync(context, challenge.Item2?.RedirectUri);
                else if (env.TryGetValue(AuthenticationManager.SignOutKey, out object o)
                    && o is Tuple<string[], AuthenticationProperties> signOut && signOut.Item1.Contains(authenticationType))
                    await signedOut(context, signOut.Item2?.RedirectUri);
            });

            async Task SignInAsync(IOwinContext context, NameValueCollection form)
            {
                var claims = (form["claims"] ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(line => line.Split(new[] { '=' }, 2))
                    .Where(pair => pair.Length == 2)
                    .Select(pair => new Claim(pair[0].Trim(), pair[1].Trim()));
                // The only parts of the validation parameters read are NameClaimType and
                // RoleClaimType, which build the identity. The real middleware also uses them to
                // check the token's issuer, audience, lifetime and signature.
                var ticket = new AuthenticationTicket { Identity = new ClaimsIdentity(claims, signInAs, validation.NameClaimType, validation.RoleClaimType) };
                try
                {
                    if (await tokenReceived(context, ticket, form)) return;
                }
                catch (Exception exception)
                {
                    if (await authenticationFailed(context, exception)) return;
                    throw;
                }
                string redirectUri = string.IsNullOrEmpty(form["redirectUri"]) ? "/" : form["redirectUri"];
                context.Authentication.SignIn(new AuthenticationProperties { RedirectUri = redirectUri }, ticket.Identity);
                context.Response.Redirect(redirectUri);
            }

            Task WritePageAsync(IOwinContext context, string redirectUri)
            {
                context.Response.StatusCode = 200;
                context.Response.ContentType = "text/html; charset=utf-8";
                return context.Response.WriteAsync("<!DOCTYPE html>\n<html><head><title>Sign in</title></head><body>\n"
                    + "<h1>Sign in</h1>\n"
                    + "<p>This page stands in for the sign-in service (" + authenticationType + "). Nothing is checked against a directory: "
                    + "the claims typed below, one <code>type=value</code> a line (e.g. the object id and group claims), become the signed-in user's.</p>\n"
                    + "<form method=\"post\" action=\"" + System.Net.WebUtility.HtmlEncode(context.Request.PathBase + callbackPath) + "\">\n"
                    + "<input type=\"hidden\" name=\"redirectUri\" value=\"" + System.Net.WebUtility.HtmlEncode(redirectUri) + "\" />\n"
                    + "<p><textarea name=\"claims\" rows=\"8\" cols=\"100\"></textarea></p>\n"
                    + (asksForCode ? "<p>Authorization code <input name=\"code\" /> ID token <input name=\"id_token\" /></p>\n" : "")
                    + "<p><button type=\"submit\">Sign in</button></p>\n</form></body></html>\n");
            }
        }
    }
}
