// Stands in for Hangfire.Core's OWIN glue (its net45 build needs Owin): UseHangfireServer starts
// Hangfire's own BackgroundJobServer; UseHangfireDashboard serves Hangfire's own dashboard routes
// behind the given authorization filters.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Hangfire;
using Hangfire.Dashboard;
using Microsoft.Owin;

namespace Hangfire.Dashboard
{
    internal class OwinDashboardContext : DashboardContext
    {
        public OwinDashboardContext(JobStorage storage, DashboardOptions options, IDictionary<string, object> environment)
            : base(storage, options)
        {
            Environment = environment;
            var owinContext = new OwinContext(environment);
            Request = new OwinDashboardRequest(owinContext);
            Response = new OwinDashboardResponse(owinContext);
        }

        public IDictionary<string, object> Environment { get; }

        private class OwinDashboardRequest : DashboardRequest
        {
            private readonly IOwinContext _context;
            private List<KeyValuePair<string, string>> _form;

            public OwinDashboardRequest(IOwinContext context) { _context = context; }

            public override string Method => _context.Request.Method;
            public override string Path => _context.Request.Path;
            public override string PathBase => _context.Request.PathBase;
            public override string LocalIpAddress => _context.Request.LocalIpAddress;
            public override string RemoteIpAddress => _context.Request.RemoteIpAddress;
            public override string GetQuery(string key) => _context.Request.Query.Get(key);

            public override async Task<IList<string>> GetFormValuesAsync(string key)
            {
                if (_form == null)
                {
                    var form = HttpUtility.ParseQueryString(await new StreamReader(_context.Request.Body).ReadToEndAsync());
                    _form = form.AllKeys.SelectMany(k => form.GetValues(k).Select(v => new KeyValuePair<string, string>(k, v))).ToList();
                }
                return _form.Where(f => f.Key == key).Select(f => f.Value).ToList();
            }
        }

        private class OwinDashboardResponse : DashboardResponse
        {
            private readonly IOwinContext _context;

            public OwinDashboardResponse(IOwinContext context) { _context = context; }

            public override string ContentType { get => _context.Response.ContentType; set => _context.Response.ContentType = value; }
            public override int StatusCode { get => _context.Response.StatusCode; set => _context.Response.StatusCode = value; }
            public override Stream Body => _context.Response.Body;
            public override Task WriteAsync(string text) => _context.Response.WriteAsync(text);

            public override void SetExpire(DateTimeOffset? value)
            {
                if (value.HasValue)
                    _context.Response.Headers.Set("Expires", value.Value.ToString("r"));
            }
        }
    }

    public static class DashboardContextExtensions
    {
        public static IDictionary<string, object> GetOwinEnvironment(this DashboardContext context) =>
            ((OwinDashboardContext)context).Environment;
    }
}

namespace Owin
{
    public static class AppBuilderExtensions
    {
        public static IAppBuilder UseHangfireServer(this IAppBuilder app)
        {
            var server = new BackgroundJobServer();
            // The server is stopped when the AppDomain unloads. Hangfire's own UseHangfireServer
            // instead ties disposal to the OWIN host's app-disposing token and throws when the
            // host gives none.
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => server.Dispose();
            return app;
        }

        /// <summary>
        /// Requests under pathMatch that every filter authorizes go to the dashboard route they
        /// match; others get 401 (403 when signed in).
        /// </summary>
        public static IAppBuilder UseHangfireDashboard(this IAppBuilder app, string pathMatch, DashboardOptions options)
        {
            // The storage is JobStorage.Current, read at each request, and the routes are
            // Hangfire's global table; Hangfire's own overloads can be given both.
            return app.Map(pathMatch, dashboard => dashboard.Use(async (context, next) =>
            {
                var dashboardContext = new OwinDashboardContext(JobStorage.Current, options, context.Environment);
                if (!options.Authorization.All(filter => filter.Authorize(dashboardContext)))
                {
                    context.Response.StatusCode = context.Authentication.User?.Identity?.IsAuthenticated == true ? 403 : 401;
                    return;
                }
                Tuple<IDashboardDispatcher, System.Text.RegularExpressions.Match> found = DashboardRoutes.Routes.FindDispatcher(context.Request.Path);
                if (found == null)
                {
                    await next();
                    return;
                }
                dashboardContext.UriMatch = found.Item2;
                await found.Item1.Dispatch(dashboardContext);
            }));
        }
    }
}
