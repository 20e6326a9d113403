// Stands in for Microsoft.Owin.Security.Cookies: the signed-in identity kept in a cookie protected
// (encrypted and signed) with the machine key.
using System;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Web;
using System.Web.Security;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;

namespace Microsoft.Owin.Security.Cookies
{
    public static class CookieAuthenticationDefaults
    {
        public const string AuthenticationType = "Cookies";
    }

    /// <summary>
    /// Unlike Katana's options, nothing here can be set: the authentication type, the cookie name
    /// and the 14-day lifetime are fixed at Katana's defaults, and there is no LoginPath,
    /// SlidingExpiration or cookie domain.
    /// </summary>
    public class CookieAuthenticationOptions
    {
        internal string AuthenticationType => CookieAuthenticationDefaults.AuthenticationType;
        internal string CookieName => ".AspNet." + AuthenticationType;
        internal TimeSpan ExpireTimeSpan => TimeSpan.FromDays(14);
    }

    internal static class CookieTicket
    {
        private static string[] Purposes(CookieAuthenticationOptions options) =>
            new[] { "Microsoft.Owin.Security.Cookies", options.AuthenticationType };

        public static string Protect(ClaimsIdentity identity, DateTime expiresUtc, CookieAuthenticationOptions options)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(expiresUtc.Ticks);
                writer.Write(identity.NameClaimType);
                writer.Write(identity.RoleClaimType);
                writer.Write(identity.Claims.Count());
                foreach (Claim claim in identity.Claims)
                {
                    writer.Write(claim.Type);
                    writer.Write(claim.Value);
                    writer.Write(claim.ValueType);
                    writer.Write(claim.Issuer);
                }
                writer.Flush();
                return HttpServerUtility.UrlTokenEncode(MachineKey.Protect(stream.ToArray(), Purposes(options)));
            }
        }

        /// <summary>The identity in the cookie value, or null when it is unreadable, tampered with or expired.</summary>
        public static ClaimsIdentity Unprotect(string value, CookieAuthenticationOptions options)
        {
            byte[] data;
            try { data = MachineKey.Unprotect(HttpServerUtility.UrlTokenDecode(value), Purposes(options)); }
            catch (Exception) { return null; }
            if (data == null) return null;
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                if (new DateTime(reader.ReadInt64(), DateTimeKind.Utc) <= DateTime.UtcNow) return null;
                var identity = new ClaimsIdentity(options.AuthenticationType, reader.ReadString(), reader.ReadString());
                for (int count = reader.ReadInt32(); count > 0; count--)
                    identity.AddClaim(new Claim(reader.ReadString(), reader.ReadString(), reader.ReadString(), reader.ReadString()));
                return identity;
            }
        }
    }
}

namespace Owin
{
    public static class CookieAuthenticationExtensions
    {
        /// <summary>
        /// Reads the identity from the cookie on each request; writes the cookie for an identity
        /// signed in under this authentication type and deletes it on sign-out.
        /// </summary>
        public static IAppBuilder UseCookieAuthentication(this IAppBuilder app, CookieAuthenticationOptions options)
        {
            // Unlike Katana's middleware, this never turns a 401 into a redirect to a login page
            // and never renews the cookie as it ages. It also ignores a sign-in's
            // AuthenticationProperties, so even a persistent sign-in writes a cookie with no
            // expires attribute.
            return app.Use(async (context, next) =>
            {
                string cookie = (context.Request.Headers.Get("Cookie") ?? "").Split(';')
                    .Select(c => c.Trim())
                    .FirstOrDefault(c => c.StartsWith(options.CookieName + "=", StringComparison.Ordinal));
                ClaimsIdentity identity = cookie == null ? null : CookieTicket.Unprotect(cookie.Substring(options.CookieName.Length + 1), options);
                var authentication = (AuthenticationManager)context.Authentication;
                if (identity != null)
                    authentication.AddIdentity(identity);

                context.Response.OnSendingHeaders(_ =>
                {
                    var signIn = context.Environment.TryGetValue(AuthenticationManager.SignInKey, out object s) ? (Tuple<ClaimsIdentity[], AuthenticationProperties>)s : null;
                    var signOut = context.Environment.TryGetValue(AuthenticationManager.SignOutKey, out object o) ? (Tuple<string[], AuthenticationProperties>)o : null;
                    ClaimsIdentity signedIn = signIn?.Item1.FirstOrDefault(i => i.AuthenticationType == options.AuthenticationType);
                    string secure = context.Request.Scheme == "https" ? "; secure" : "";
                    if (signedIn != null)
                        context.Response.Headers.Append("Set-Cookie", options.CookieName + "="
                            + CookieTicket.Protect(signedIn, DateTime.UtcNow.Add(options.ExpireTimeSpan), options) + "; path=/" + secure + "; HttpOnly");
                    else if (signOut != null && signOut.Item1.Contains(options.AuthenticationType))
                        context.Response.Headers.Append("Set-Cookie", options.CookieName + "=; path=/; expires=Thu, 01-Jan-1970 00:00:00 GMT" + secure + "; HttpOnly");
                }, null);

                await next();
            });
        }
    }
}
