// Stands in for Microsoft.AspNet.WebApi.Owin's host authentication (its package needs Owin):
// HostAuthenticationAttribute takes the identity that OWIN middleware found for one
// authentication type; SuppressDefaultHostAuthentication drops the host's own user.
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http.Filters;
using Microsoft.Owin;
using Microsoft.Owin.Host.SystemWeb;
using Microsoft.Owin.Security;

namespace System.Web.Http
{
    public class HostAuthenticationAttribute : Attribute, IAuthenticationFilter
    {
        private readonly string _authenticationType;

        public HostAuthenticationAttribute(string authenticationType) { _authenticationType = authenticationType; }

        public bool AllowMultiple => true;

        public Task AuthenticateAsync(HttpAuthenticationContext context, CancellationToken cancellationToken)
        {
            var http = context.Request.Properties.TryGetValue("MS_HttpContext", out object value) ? value as HttpContextBase : null;
            if (http?.Items[OwinHttpModule.EnvironmentKey] is IDictionary<string, object> environment)
            {
                ClaimsIdentity identity = ((AuthenticationManager)new OwinContext(environment).Authentication).Authenticate(_authenticationType);
                if (identity != null)
                    context.Principal = new ClaimsPrincipal(identity);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Does nothing in this stub; Web API's filter asks OWIN middleware to challenge with its
        /// authentication type.
        /// </summary>
        public Task ChallengeAsync(HttpAuthenticationChallengeContext context, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    public static class OwinHttpConfigurationExtensions
    {
        public static void SuppressDefaultHostAuthentication(this HttpConfiguration configuration) =>
            configuration.MessageHandlers.Insert(0, new PassiveAuthenticationMessageHandler());

        /// <summary>Starts every request anonymous, so only authentication filters set its user.</summary>
        private class PassiveAuthenticationMessageHandler : DelegatingHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                request.GetRequestContext().Principal = new ClaimsPrincipal(new ClaimsIdentity());
                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}
