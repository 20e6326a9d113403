// Stands in for the Microsoft.AspNet.SignalR server: hubs, hub contexts from the connection manager,
// and the endpoint that MapSignalR/RunSignalR map. A client connects with GET {path}/connect?hub=NAME
// and receives the hub's client calls as a server-sent-events stream ({"H":hub,"M":method,"A":args});
// the first event ("connected") carries its connection id. It calls a hub method with
// POST {path}/send?hub=NAME&connectionId=ID and a body {"M":method,"A":args}.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Infrastructure;
using Microsoft.Owin;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR
{
    /// <summary>Only authenticated users may connect to a hub that carries it.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class AuthorizeAttribute : Attribute { }

    public interface IDependencyResolver
    {
        object GetService(Type serviceType);
    }

    internal class DefaultDependencyResolver : IDependencyResolver
    {
        private readonly IConnectionManager _connectionManager = new ConnectionManager();

        /// <summary>
        /// Resolves only the connection manager and gives null for any other type. So with this
        /// resolver, CreateHub always falls back to Activator.CreateInstance, which needs a
        /// parameterless hub constructor. The real default resolver also supplies SignalR's own
        /// services and registered types.
        /// </summary>
        public object GetService(Type serviceType) => serviceType == typeof(IConnectionManager) ? _connectionManager : null;
    }

    public static class GlobalHost
    {
        public static IDependencyResolver DependencyResolver { get; } = new DefaultDependencyResolver();
        public static IConnectionManager ConnectionManager => (IConnectionManager)DependencyResolver.GetService(typeof(IConnectionManager));
    }

    public class HubConfiguration
    {
        public IDependencyResolver Resolver { get; set; } = GlobalHost.DependencyResolver;
    }

    public class ServerRequest
    {
        internal ServerRequest(NameValueCollection headers) { Headers = headers; }

        public NameValueCollection Headers { get; }
    }

    public class HubCallerContext
    {
        internal HubCallerContext(string connectionId, IPrincipal user, ServerRequest request)
        {
            ConnectionId = connectionId;
            User = user;
            Request = request;
        }

        public string ConnectionId { get; }
        public IPrincipal User { get; }
        public ServerRequest Request { get; }
    }

    public abstract class HubBase
    {
        public HubCallerContext Context { get; internal set; }

        public virtual Task OnConnected() => Task.CompletedTask;

        public virtual Task OnDisconnected(bool stopCalled) => Task.CompletedTask;

        internal abstract void SetClients(HubConnections hub, string callerId);
    }

    public abstract class Hub<T> : HubBase where T : class
    {
        public IHubCallerConnectionContext<T> Clients { get; internal set; }

        internal override void SetClients(HubConnections hub, string callerId) => Clients = new HubConnectionContext<T>(hub, callerId);
    }
}

namespace Microsoft.AspNet.SignalR.Hubs
{
    public interface IHubConnectionContext<T>
    {
        T All { get; }
        T Client(string connectionId);
    }

    public interface IHubCallerConnectionContext<T> : IHubConnectionContext<T>
    {
        T Caller { get; }
    }

    internal class HubConnectionContext<T> : IHubCallerConnectionContext<T> where T : class
    {
        private readonly HubConnections _hub;
        private readonly string _callerId;

        public HubConnectionContext(HubConnections hub, string callerId)
        {
            _hub = hub;
            _callerId = callerId;
        }

        public T All => ClientProxy.Create<T>(_hub, c => true);
        public T Caller => Client(_callerId);
        public T Client(string connectionId) => ClientProxy.Create<T>(_hub, c => c.Id == connectionId);
    }

    /// <summary>Turns each call of a typed client interface into a message to the chosen connections.</summary>
    public class ClientProxy : DispatchProxy
    {
        private HubConnections _hub;
        private Func<SseConnection, bool> _targets;

        internal static T Create<T>(HubConnections hub, Func<SseConnection, bool> targets) where T : class
        {
            T proxy = DispatchProxy.Create<T, ClientProxy>();
            var clientProxy = (ClientProxy)(object)proxy;
            clientProxy._hub = hub;
            clientProxy._targets = targets;
            return proxy;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            string message = JsonConvert.SerializeObject(new { H = _hub.Name, M = targetMethod.Name, A = args });
            foreach (SseConnection connection in _hub.Connections.Values.Where(_targets))
                connection.Send(message);
            return targetMethod.ReturnType == typeof(void) ? null : Task.CompletedTask;
        }
    }
}

namespace Microsoft.AspNet.SignalR.Infrastructure
{
    public interface IHubContext<T>
    {
        IHubConnectionContext<T> Clients { get; }
    }

    public interface IConnectionManager
    {
        IHubContext<TClient> GetHubContext<THub, TClient>() where THub : HubBase where TClient : class;
    }

    internal class ConnectionManager : IConnectionManager
    {
        private readonly ConcurrentDictionary<string, HubConnections> _hubs = new ConcurrentDictionary<string, HubConnections>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A hub is named by its class name only. A HubName attribute, which the real library
        /// honours, is not read here.
        /// </summary>
        internal HubConnections Hub(Type hubType) => _hubs.GetOrAdd(hubType.Name, name => new HubConnections(name));

        public IHubContext<TClient> GetHubContext<THub, TClient>() where THub : HubBase where TClient : class =>
            new HubContext<TClient>(new HubConnectionContext<TClient>(Hub(typeof(THub)), null));

        private class HubContext<T> : IHubContext<T>
        {
            public HubContext(IHubConnectionContext<T> clients) { Clients = clients; }

            public IHubConnectionContext<T> Clients { get; }
        }
    }

    /// <summary>The connections of one hub.</summary>
    internal class HubConnections
    {
        internal HubConnections(string name) { Name = name; }

        internal string Name { get; }
        internal ConcurrentDictionary<string, SseConnection> Connections { get; } = new ConcurrentDictionary<string, SseConnection>();
    }

    internal class SseConnection
    {
        private readonly ConcurrentQueue<string> _messages = new ConcurrentQueue<string>();
        private readonly SemaphoreSlim _signal = new SemaphoreSlim(0);

        internal SseConnection(string id) { Id = id; }

        internal string Id { get; }

        internal void Send(string message)
        {
            _messages.Enqueue(message);
            _signal.Release();
        }

        /// <summary>Writes queued messages as events until the client goes away; a comment line every 30 s finds out.</summary>
        internal async Task StreamAsync(IOwinContext context)
        {
            var http = (HttpContextBase)context.Environment[typeof(HttpContextBase).FullName];
            Stream body = context.Response.Body;
            await WriteAsync(body, "event: connected\ndata: " + Id + "\n\n");
            while (http.Response.IsClientConnected)
            {
                bool signalled = await _signal.WaitAsync(TimeSpan.FromSeconds(30));
                if (!signalled)
                    await WriteAsync(body, ": keep-alive\n\n");
                while (_messages.TryDequeue(out string message))
                    await WriteAsync(body, "data: " + message + "\n\n");
            }
        }

        private static async Task WriteAsync(Stream body, string text)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
            await body.WriteAsync(bytes, 0, bytes.Length);
            body.Flush();
        }
    }

    /// <summary>Serves the connect and send requests on the path that MapSignalR/RunSignalR map.</summary>
    internal static class HubDispatcher
    {
        private static readonly Lazy<Type[]> HubTypes = new Lazy<Type[]>(() => AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
            .Where(t => { try { return typeof(HubBase).IsAssignableFrom(t) && !t.IsAbstract; } catch (TypeLoadException) { return false; } }).ToArray());

        public static async Task Invoke(IOwinContext context, HubConfiguration configuration)
        {
            var manager = (ConnectionManager)configuration.Resolver.GetService(typeof(IConnectionManager));
            Type hubType = HubTypes.Value.FirstOrDefault(t => string.Equals(t.Name, context.Request.Query.Get("hub"), StringComparison.OrdinalIgnoreCase));
            IPrincipal user = context.Authentication.User;
            if (hubType == null)
            {
                context.Response.StatusCode = 404;
                return;
            }
            // Checks only that the user is authenticated. The real AuthorizeAttribute also checks
            // its Roles and Users and can be placed on single hub methods.
            if (hubType.IsDefined(typeof(AuthorizeAttribute), true) && !(user?.Identity?.IsAuthenticated ?? false))
            {
                context.Response.StatusCode = 401;
                return;
            }
            HubConnections hub = manager.Hub(hubType);
            var headers = new NameValueCollection();
            foreach (KeyValuePair<string, string[]> header in (IDictionary<string, string[]>)context.Environment["owin.RequestHeaders"])
                headers[header.Key] = string.Join(",", header.Value);
            var request = new ServerRequest(headers);

            if (context.Request.Method == "GET" && context.Request.Path == "/connect")
            {
                var connection = new SseConnection(Guid.NewGuid().ToString());
                context.Response.ContentType = "text/event-stream";
                context.Response.Headers.Set("Cache-Control", "no-cache");
                hub.Connections[connection.Id] = connection;
                try
                {
                    await CreateHub(configuration, hubType, hub, new HubCallerContext(connection.Id, user, request)).OnConnected();
                    await connection.StreamAsync(context);
                }
                catch (IOException) { }
                catch (HttpException) { }
                finally
                {
                    hub.Connections.TryRemove(connection.Id, out _);
                    // stopCalled is always false here, whereas the real library passes true when
                    // the client stopped the connection on purpose.
                    await CreateHub(configuration, hubType, hub, new HubCallerContext(connection.Id, user, request)).OnDisconnected(false);
                }
            }
            else if (context.Request.Method == "POST" && context.Request.Path == "/send"
                && hub.Connections.ContainsKey(context.Request.Query.Get("connectionId") ?? ""))
            {
                JObject call = JObject.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync());
                var args = (JArray)call["A"] ?? new JArray();
                MethodInfo method = hubType.GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(m =>
                    string.Equals(m.Name, (string)call["M"], StringComparison.OrdinalIgnoreCase) && !m.IsSpecialName
                    && m.GetBaseDefinition().DeclaringType.IsSubclassOf(typeof(HubBase)) && m.GetParameters().Length == args.Count);
                if (method == null)
                {
                    context.Response.StatusCode = 400;
                    return;
                }
                HubBase instance = CreateHub(configuration, hubType, hub, new HubCallerContext(context.Request.Query.Get("connectionId"), user, request));
                // An exception from the hub method leaves this request wrapped in a
                // TargetInvocationException. The real dispatcher instead returns it to the caller
                // as an error result.
                object result = method.Invoke(instance, method.GetParameters().Select((p, i) => args[i].ToObject(p.ParameterType)).ToArray());
                if (result is Task task)
                {
                    await task;
                    result = task.GetType().IsGenericType ? task.GetType().GetProperty("Result").GetValue(task) : null;
                }
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonConvert.SerializeObject(new { R = result }));
            }
            else
                context.Response.StatusCode = 404;
        }

        private static HubBase CreateHub(HubConfiguration configuration, Type hubType, HubConnections hub, HubCallerContext callerContext)
        {
            var instance = (HubBase)(configuration.Resolver.GetService(hubType) ?? Activator.CreateInstance(hubType));
            instance.Context = callerContext;
            instance.SetClients(hub, callerContext.ConnectionId);
            return instance;
        }
    }
}

namespace Owin
{
    public static class OwinExtensions
    {
        public static IAppBuilder MapSignalR(this IAppBuilder app) => app.Map("/signalr", map => map.RunSignalR(new HubConfiguration()));

        public static void RunSignalR(this IAppBuilder app, HubConfiguration configuration) =>
            app.Run(context => HubDispatcher.Invoke(context, configuration));
    }
}
