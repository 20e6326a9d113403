// Stands in for Owin (IAppBuilder) and Microsoft.Owin's AppBuilder with its Use/Run/Map extensions:
// a real middleware pipeline over the OWIN environment dictionary.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Owin
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
        IAppBuilder Use(Func<AppFunc, AppFunc> middleware);
        IAppBuilder New();
        AppFunc Build();
    }

    public static class AppBuilderUseExtensions
    {
        public static IAppBuilder Use(this IAppBuilder app, Func<IOwinContext, Func<Task>, Task> handler)
        {
            return app.Use(next => env => handler(new OwinContext(env), () => next(env)));
        }

        public static void Run(this IAppBuilder app, Func<IOwinContext, Task> handler)
        {
            app.Use(next => env => handler(new OwinContext(env)));
        }
    }

    public static class MapExtensions
    {
        /// <summary>Requests whose path starts with pathMatch go to the branch only, with the match moved to PathBase.</summary>
        public static IAppBuilder Map(this IAppBuilder app, string pathMatch, Action<IAppBuilder> configuration)
        {
            IAppBuilder branchBuilder = app.New();
            configuration(branchBuilder);
            AppFunc branch = branchBuilder.Build();
            return app.Use(next => async env =>
            {
                var request = new OwinContext(env).Request;
                string path = request.Path, pathBase = request.PathBase;
                // Unlike Katana's Map, a pathMatch ending in '/' is not refused. Such a prefix
                // then matches only a path equal to it or one followed by another '/'.
                bool matches = path.StartsWith(pathMatch, StringComparison.OrdinalIgnoreCase)
                    && (path.Length == pathMatch.Length || path[pathMatch.Length] == '/');
                if (!matches)
                {
                    await next(env);
                    return;
                }
                request.PathBase = pathBase + path.Substring(0, pathMatch.Length);
                request.Path = path.Substring(pathMatch.Length);
                try { await branch(env); }
                finally { request.PathBase = pathBase; request.Path = path; }
            });
        }
    }
}

namespace Microsoft.Owin.Builder
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    public class AppBuilder : global::Owin.IAppBuilder
    {
        /// <summary>Set in the environment when a request reaches the end of a pipeline: the host then serves it.</summary>
        public const string PassedThroughKey = "host.PassedThrough";

        private readonly List<Func<AppFunc, AppFunc>> _middleware = new List<Func<AppFunc, AppFunc>>();

        public AppBuilder() : this(new Dictionary<string, object>()) { }

        private AppBuilder(IDictionary<string, object> properties) { Properties = properties; }

        public IDictionary<string, object> Properties { get; }

        public global::Owin.IAppBuilder Use(Func<AppFunc, AppFunc> middleware)
        {
            _middleware.Add(middleware);
            return this;
        }

        public global::Owin.IAppBuilder New() => new AppBuilder(Properties);

        public AppFunc Build()
        {
            // The end of this pipeline only marks the request as passed through, whereas Katana's
            // AppBuilder ends in a 404 unless its host supplies another end.
            AppFunc app = env =>
            {
                env[PassedThroughKey] = true;
                return Task.CompletedTask;
            };
            for (int i = _middleware.Count - 1; i >= 0; i--)
                app = _middleware[i](app);
            return app;
        }
    }
}
