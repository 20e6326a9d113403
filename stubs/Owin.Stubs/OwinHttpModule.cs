// Stands in for Microsoft.Owin.Host.SystemWeb: the System.Web module that builds the OWIN pipeline
// once from the application's Startup class and runs it for each request.
// Web.config: <add name="OwinHttpModule" type="Microsoft.Owin.Host.SystemWeb.OwinHttpModule, Owin.Stubs" />
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Compilation;
using Microsoft.Owin.Builder;
using Owin;

namespace Microsoft.Owin.Host.SystemWeb
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    public class OwinHttpModule : IHttpModule
    {
        internal const string EnvironmentKey = "owin.Environment";
        private static readonly Lazy<AppFunc> Pipeline = new Lazy<AppFunc>(BuildPipeline);

        public void Init(HttpApplication application)
        {
            // The whole pipeline runs at AuthenticateRequest, whereas Katana's System.Web host
            // runs middleware at PreHandlerExecute unless stage markers move it earlier.
            application.AddOnAuthenticateRequestAsync(BeginRequest, EndRequest);
            application.PreSendRequestHeaders += (sender, e) =>
                ((((HttpApplication)sender).Context.Items[EnvironmentKey] as IDictionary<string, object>)?["owin.ResponseBody"] as ResponseStream)?.SendHeaders();
        }

        public void Dispose() { }

        /// <summary>
        /// The class named Startup with a Configuration(IAppBuilder) method, as the Katana host
        /// finds it by convention.
        /// </summary>
        private static AppFunc BuildPipeline()
        {
            // Only the naming convention is followed here, taking the first type named Startup in
            // any referenced assembly. Katana first honours the OwinStartup attribute and the
            // owin:AppStartup setting, and by convention looks for Startup in the namespace named
            // after the assembly.
            MethodInfo configuration = BuildManager.GetReferencedAssemblies().Cast<Assembly>()
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .Where(t => t.Name == "Startup")
                .Select(t => t.GetMethod("Configuration", new[] { typeof(IAppBuilder) }))
                .FirstOrDefault(m => m != null)
                ?? throw new EntryPointNotFoundException("No Startup class with a Configuration(IAppBuilder) method was found.");
            var app = new AppBuilder();
            configuration.Invoke(configuration.IsStatic ? null : Activator.CreateInstance(configuration.DeclaringType), new object[] { app });
            return app.Build();
        }

        private static IAsyncResult BeginRequest(object sender, EventArgs e, AsyncCallback callback, object state)
        {
            var tcs = new TaskCompletionSource<object>(state);
            HttpContext context = ((HttpApplication)sender).Context;
            RunAsync((HttpApplication)sender).ContinueWith(t =>
            {
                if (t.IsFaulted) tcs.TrySetException(t.Exception.InnerExceptions);
                else if (t.IsCanceled) tcs.TrySetCanceled();
                else tcs.TrySetResult(null);
                // The request's later events run on this thread; a pipeline that finished inside
                // BeginRequest calls back inline, as Mono's HttpApplication needs.
                HttpContext.Current = context;
                callback?.Invoke(tcs.Task);
            }, TaskContinuationOptions.ExecuteSynchronously);
            return tcs.Task;
        }

        private static void EndRequest(IAsyncResult result) => ((Task)result).GetAwaiter().GetResult();

        private static async Task RunAsync(HttpApplication application)
        {
            HttpContext context = application.Context;
            HttpRequest request = context.Request;
            var requestHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (string key in request.Headers)
                requestHeaders[key] = request.Headers.GetValues(key);
            var callbacks = new List<Tuple<Action<object>, object>>();
            IPrincipal hostUser = context.User ?? new ClaimsPrincipal(new ClaimsIdentity());
            var env = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["owin.RequestMethod"] = request.HttpMethod,
                ["owin.RequestScheme"] = request.Url.Scheme,
                ["owin.RequestPathBase"] = request.ApplicationPath.TrimEnd('/'),
                ["owin.RequestPath"] = request.AppRelativeCurrentExecutionFilePath.Substring(1) + request.PathInfo,
                ["owin.RequestQueryString"] = request.Url.Query.TrimStart('?'),
                ["owin.RequestHeaders"] = requestHeaders,
                ["owin.RequestBody"] = request.InputStream,
                ["owin.ResponseHeaders"] = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase),
                ["server.OnSendingHeaders"] = new Action<Action<object>, object>((cb, st) => callbacks.Add(Tuple.Create(cb, st))),
                ["server.LocalIpAddress"] = request.ServerVariables["LOCAL_ADDR"],
                ["server.RemoteIpAddress"] = request.UserHostAddress,
                ["server.User"] = hostUser,
                [typeof(HttpContextBase).FullName] = new HttpContextWrapper(context),
            };
            env["owin.ResponseBody"] = new ResponseStream(context.Response, env, callbacks);
            context.Items[EnvironmentKey] = env;

            await Pipeline.Value(env);

            // The user reaches HttpContext.User only after the pipeline has finished, whereas
            // Katana's host sets it at once when a middleware sets server.User.
            if (env["server.User"] is IPrincipal user && user != hostUser)
                context.User = Thread.CurrentPrincipal = user;
            if (!env.ContainsKey(AppBuilder.PassedThroughKey))
            {
                // A middleware answered the request itself.
                ((ResponseStream)env["owin.ResponseBody"]).SendHeaders();
                application.CompleteRequest();
            }
        }

        /// <summary>
        /// The response body: the status and headers set through OWIN go out before the first
        /// byte, or before ASP.NET sends its own response when the request passed through.
        /// </summary>
        private class ResponseStream : Stream
        {
            private readonly HttpResponse _response;
            private readonly IDictionary<string, object> _env;
            private readonly List<Tuple<Action<object>, object>> _callbacks;
            private bool _headersSent;

            public ResponseStream(HttpResponse response, IDictionary<string, object> env, List<Tuple<Action<object>, object>> callbacks)
            {
                _response = response;
                _env = env;
                _callbacks = callbacks;
            }

            public void SendHeaders()
            {
                if (_headersSent) return;
                _headersSent = true;
                for (int i = _callbacks.Count - 1; i >= 0; i--)
                    _callbacks[i].Item1(_callbacks[i].Item2);
                if (_env.TryGetValue("owin.ResponseStatusCode", out object status))
                    _response.StatusCode = (int)status;
                // Headers set through OWIN are kept apart and copied to the HttpResponse only
                // here, whereas Katana's host writes them straight through. Headers that ASP.NET
                // or a module already set are therefore not visible in owin.ResponseHeaders.
                foreach (KeyValuePair<string, string[]> header in (IDictionary<string, string[]>)_env["owin.ResponseHeaders"])
                {
                    if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                        _response.ContentType = header.Value.Last();
                    else if (string.Equals(header.Key, "Location", StringComparison.OrdinalIgnoreCase))
                        _response.RedirectLocation = header.Value.Last();
                    else
                        foreach (string value in header.Value)
                            _response.AppendHeader(header.Key, value);
                }
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                SendHeaders();
                _response.OutputStream.Write(buffer, offset, count);
            }

            public override void Flush()
            {
                SendHeaders();
                _response.Flush();
            }

            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}
