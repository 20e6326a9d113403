// Stands in for Microsoft.Owin's OwinContext/OwinRequest/OwinResponse and Microsoft.Owin.Security's
// authentication manager: typed access to the OWIN environment of one request.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Owin.Security;

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        IDictionary<string, object> Environment { get; }
        OwinRequest Request { get; }
        OwinResponse Response { get; }
        IAuthenticationManager Authentication { get; }
    }

    public class OwinContext : IOwinContext
    {
        public OwinContext(IDictionary<string, object> environment)
        {
            Environment = environment;
            Request = new OwinRequest(environment);
            Response = new OwinResponse(environment);
            Authentication = new AuthenticationManager(environment);
        }

        public IDictionary<string, object> Environment { get; }
        public OwinRequest Request { get; }
        public OwinResponse Response { get; }
        public IAuthenticationManager Authentication { get; }
    }

    public class OwinRequest
    {
        private readonly IDictionary<string, object> _env;

        public OwinRequest(IDictionary<string, object> environment) { _env = environment; }

        public string Method => Get<string>("owin.RequestMethod");
        public string Scheme => Get<string>("owin.RequestScheme");
        public string PathBase { get => Get<string>("owin.RequestPathBase") ?? ""; set => _env["owin.RequestPathBase"] = value; }
        public string Path { get => Get<string>("owin.RequestPath") ?? ""; set => _env["owin.RequestPath"] = value; }
        // Parsed without System.Web: under Mono its first use swaps the process's configuration.
        public NameValueCollection Query => ParseUrlEncoded(Get<string>("owin.RequestQueryString"));

        /// <summary>The pairs of a query string or an application/x-www-form-urlencoded body.</summary>
        internal static NameValueCollection ParseUrlEncoded(string text)
        {
            var pairs = new NameValueCollection();
            // Pairs are split on '&' only, whereas Katana's query parser also splits on ';'.
            foreach (var pair in (text ?? "").Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split(new[] { '=' }, 2);
                pairs.Add(Uri.UnescapeDataString(parts[0].Replace('+', ' ')), parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : "");
            }
            return pairs;
        }
        public HeaderDictionary Headers => new HeaderDictionary(Get<IDictionary<string, string[]>>("owin.RequestHeaders"));
        public Stream Body => Get<Stream>("owin.RequestBody");
        public string LocalIpAddress => Get<string>("server.LocalIpAddress");
        public string RemoteIpAddress => Get<string>("server.RemoteIpAddress");

        private T Get<T>(string key) => _env.TryGetValue(key, out object value) ? (T)value : default(T);
    }

    public class OwinResponse
    {
        private readonly IDictionary<string, object> _env;

        public OwinResponse(IDictionary<string, object> environment) { _env = environment; }

        public int StatusCode
        {
            get => _env.TryGetValue("owin.ResponseStatusCode", out object code) ? (int)code : 200;
            set => _env["owin.ResponseStatusCode"] = value;
        }
        public HeaderDictionary Headers => new HeaderDictionary((IDictionary<string, string[]>)_env["owin.ResponseHeaders"]);
        public string ContentType { get => Headers.Get("Content-Type"); set => Headers.Set("Content-Type", value); }
        public Stream Body => (Stream)_env["owin.ResponseBody"];

        public void Redirect(string location)
        {
            StatusCode = 302;
            Headers.Set("Location", location);
        }

        /// <summary>Runs the callback just before the host sends the status and headers.</summary>
        public void OnSendingHeaders(Action<object> callback, object state)
        {
            ((Action<Action<object>, object>)_env["server.OnSendingHeaders"])(callback, state);
        }

        public Task WriteAsync(string text)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
            return Body.WriteAsync(bytes, 0, bytes.Length);
        }
    }

    public class HeaderDictionary
    {
        private readonly IDictionary<string, string[]> _headers;

        public HeaderDictionary(IDictionary<string, string[]> headers) { _headers = headers; }

        /// <summary>The values of a header joined by commas, or null.</summary>
        public string Get(string key) => _headers.TryGetValue(key, out string[] values) ? string.Join(",", values) : null;
        public void Add(string key, string[] values) => _headers.Add(key, values);
        public void Set(string key, string value) => _headers[key] = new[] { value };
        public void Append(string key, string value) =>
            _headers[key] = _headers.TryGetValue(key, out string[] values) ? values.Concat(new[] { value }).ToArray() : new[] { value };
    }
}

namespace Microsoft.Owin.Security
{
    public class AuthenticationProperties
    {
        public string RedirectUri { get; set; }
    }

    public class AuthenticationTicket
    {
        public ClaimsIdentity Identity { get; set; }
    }

    public interface IAuthenticationManager
    {
        ClaimsPrincipal User { get; set; }
        void Challenge(AuthenticationProperties properties, params string[] authenticationTypes);
        void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities);
        void SignOut(AuthenticationProperties properties, params string[] authenticationTypes);
    }

    /// <summary>
    /// Keeps the request's user and the challenge, sign-in and sign-out that authentication
    /// middleware acts on when the response headers go out.
    /// </summary>
    internal class AuthenticationManager : IAuthenticationManager
    {
        internal const string ChallengeKey = "security.Challenge", SignInKey = "security.SignIn", SignOutKey = "security.SignOut";
        private const string IdentitiesKey = "security.Identities";
        private readonly IDictionary<string, object> _env;

        public AuthenticationManager(IDictionary<string, object> environment) { _env = environment; }

        public ClaimsPrincipal User
        {
            get => _env.TryGetValue("server.User", out object user) ? user as ClaimsPrincipal : null;
            set => _env["server.User"] = value;
        }

        public void Challenge(AuthenticationProperties properties, params string[] authenticationTypes)
        {
            _env["owin.ResponseStatusCode"] = 401;
            _env[ChallengeKey] = Tuple.Create(authenticationTypes, properties);
        }

        public void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities)
        {
            // A second sign-in replaces the first here, whereas Katana merges the identities of
            // both.
            _env[SignInKey] = Tuple.Create(identities, properties);
        }

        public void SignOut(AuthenticationProperties properties, params string[] authenticationTypes)
        {
            // A sign-in recorded earlier in the request is left as it is here, whereas Katana
            // drops the signed-out types from it. The cookie middleware therefore still writes the
            // cookie.
            _env[SignOutKey] = Tuple.Create(authenticationTypes, properties);
        }

        /// <summary>The identity that the middleware of this authentication type found on the request, if any.</summary>
        internal ClaimsIdentity Authenticate(string authenticationType) =>
            _env.TryGetValue(IdentitiesKey, out object found) && ((Dictionary<string, ClaimsIdentity>)found).TryGetValue(authenticationType, out ClaimsIdentity identity)
                ? identity : null;

        /// <summary>Records an identity found by authentication middleware and makes it part of the request's user.</summary>
        internal void AddIdentity(ClaimsIdentity identity)
        {
            if (!_env.TryGetValue(IdentitiesKey, out object found))
                _env[IdentitiesKey] = found = new Dictionary<string, ClaimsIdentity>();
            ((Dictionary<string, ClaimsIdentity>)found)[identity.AuthenticationType] = identity;
            ClaimsPrincipal user = User;
            // When the user is already authenticated, the new identity is added after all the
            // existing ones, so User.Identity stays the earlier identity. Katana instead puts the
            // new identity first and keeps only those existing identities that are authenticated.
            User = user == null || !user.Identity.IsAuthenticated
                ? new ClaimsPrincipal(identity)
                : new ClaimsPrincipal(user.Identities.Concat(new[] { identity }));
        }
    }
}
