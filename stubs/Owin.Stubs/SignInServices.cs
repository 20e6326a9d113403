// Stands in for the sign-in services' OWIN middleware: Microsoft.Owin.Security (default sign-in type),
// .OpenIdConnect (Azure AD, identity server), .WsFederation (ADFS), .ActiveDirectory (Azure AD bearer
// tokens), .Notifications and IdentityServer3.AccessTokenValidation. Plain stand-ins: they hold the
// options and notifications that the directory configurations set, and add no sign-in to the pipeline.
using System;
using System.Collections.Generic;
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
        Both,
        Local,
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

        public static IAppBuilder UseOpenIdConnectAuthentication(this IAppBuilder app, OpenIdConnectAuthenticationOptions options) => app;

        public static IAppBuilder UseWsFederationAuthentication(this IAppBuilder app, WsFederationAuthenticationOptions options) => app;

        public static IAppBuilder UseWindowsAzureActiveDirectoryBearerAuthentication(this IAppBuilder app, WindowsAzureActiveDirectoryBearerAuthenticationOptions options) => app;

        public static IAppBuilder UseIdentityServerBearerTokenAuthentication(this IAppBuilder app, IdentityServerBearerTokenAuthenticationOptions options) => app;
    }
}
