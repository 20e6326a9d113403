// Stands in for Swashbuckle (Swashbuckle.Core for Web API 2): EnableSwagger serves a Swagger 2.0
// document built from Web API's ApiExplorer at swagger/docs/{apiVersion}; EnableSwaggerUi serves a
// page at swagger/ui/index that lists the document's operations and sends them with the API key.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Swashbuckle.Application
{
    public static class HttpConfigurationExtensions
    {
        public static SwaggerEnabledConfiguration EnableSwagger(this HttpConfiguration httpConfig, Action<SwaggerDocsConfig> configure)
        {
            var config = new SwaggerDocsConfig();
            configure(config);
            httpConfig.Routes.MapHttpRoute("swagger_docs", "swagger/docs/{apiVersion}", null, null, new SwaggerDocsHandler(httpConfig, config));
            return new SwaggerEnabledConfiguration(httpConfig, config);
        }
    }

    public class SwaggerDocsConfig
    {
        internal string Version, Title;
        internal readonly Dictionary<string, ApiKeySchemeBuilder> ApiKeys = new Dictionary<string, ApiKeySchemeBuilder>();
        internal Func<IEnumerable<ApiDescription>, ApiDescription> ConflictingActionsResolver;

        public void SingleApiVersion(string version, string title)
        {
            Version = version;
            Title = title;
        }

        public ApiKeySchemeBuilder ApiKey(string name)
        {
            return ApiKeys[name] = new ApiKeySchemeBuilder();
        }

        public void ResolveConflictingActions(Func<IEnumerable<ApiDescription>, ApiDescription> conflictingActionsResolver)
        {
            ConflictingActionsResolver = conflictingActionsResolver;
        }
    }

    public class ApiKeySchemeBuilder
    {
        internal string description, name, location;

        public ApiKeySchemeBuilder Description(string description) { this.description = description; return this; }
        public ApiKeySchemeBuilder Name(string name) { this.name = name; return this; }
        public ApiKeySchemeBuilder In(string apiKeyIn) { location = apiKeyIn; return this; }
    }

    public class SwaggerEnabledConfiguration
    {
        private readonly HttpConfiguration httpConfig;
        private readonly SwaggerDocsConfig docsConfig;

        internal SwaggerEnabledConfiguration(HttpConfiguration httpConfig, SwaggerDocsConfig docsConfig)
        {
            this.httpConfig = httpConfig;
            this.docsConfig = docsConfig;
        }

        public void EnableSwaggerUi(Action<SwaggerUiConfig> configure)
        {
            var config = new SwaggerUiConfig();
            configure(config);
            httpConfig.Routes.MapHttpRoute("swagger_ui", "swagger/ui/{*assetPath}", null, null, new SwaggerUiHandler(config, docsConfig.Version));
        }
    }

    public class SwaggerUiConfig
    {
        internal string Title = "Swagger UI", ApiKeyName, ApiKeyIn;

        public void DocumentTitle(string title) { Title = title; }

        public void EnableApiKeySupport(string name, string apiKeyIn)
        {
            ApiKeyName = name;
            ApiKeyIn = apiKeyIn;
        }

        /// <summary>The page here never calls an outside validator, so there is nothing to turn off.</summary>
        public void DisableValidator() { }
    }

    internal class SwaggerDocsHandler : HttpMessageHandler
    {
        private readonly HttpConfiguration httpConfig;
        private readonly SwaggerDocsConfig config;

        public SwaggerDocsHandler(HttpConfiguration httpConfig, SwaggerDocsConfig config)
        {
            this.httpConfig = httpConfig;
            this.config = config;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if ((string)request.GetRouteData().Values["apiVersion"] != config.Version)
                return Task.FromResult(request.CreateResponse(HttpStatusCode.NotFound));

            var paths = new JObject();
            var actions = httpConfig.Services.GetApiExplorer().ApiDescriptions
                .GroupBy(d => new { Path = "/" + d.RelativePath.Split('?')[0], Method = d.HttpMethod.Method.ToLowerInvariant() });
            foreach (var group in actions.OrderBy(g => g.Key.Path))
            {
                // With no resolver, clashing actions collapse to the first one; Swashbuckle
                // instead throws NotSupportedException asking for ResolveConflictingActions.
                var description = group.Count() > 1 && config.ConflictingActionsResolver != null ? config.ConflictingActionsResolver(group) : group.First();
                var path = (JObject)(paths[group.Key.Path] ?? (paths[group.Key.Path] = new JObject()));
                path[group.Key.Method] = Operation(description, group.Key.Path);
            }

            var document = new JObject
            {
                ["swagger"] = "2.0",
                ["info"] = new JObject { ["version"] = config.Version, ["title"] = config.Title },
                ["host"] = request.RequestUri.Authority,
                ["basePath"] = request.GetRequestContext().VirtualPathRoot,
                ["schemes"] = new JArray(request.RequestUri.Scheme),
                ["paths"] = paths,
                ["securityDefinitions"] = new JObject(config.ApiKeys.Select(k => new JProperty(k.Key, new JObject
                {
                    ["type"] = "apiKey", ["description"] = k.Value.description, ["name"] = k.Value.name, ["in"] = k.Value.location
                })))
            };
            return Task.FromResult(new HttpResponseMessage { Content = new StringContent(document.ToString(Formatting.Indented), Encoding.UTF8, "application/json") });
        }

        private static JObject Operation(ApiDescription description, string path)
        {
            var parameters = new JArray();
            foreach (var p in description.ParameterDescriptions.Where(p => p.Source != ApiParameterSource.Unknown))
            {
                var type = p.ParameterDescriptor?.ParameterType ?? typeof(string);
                var parameter = new JObject
                {
                    ["name"] = p.Name,
                    ["in"] = p.Source == ApiParameterSource.FromBody ? "body" : path.Contains("{" + p.Name + "}") ? "path" : "query",
                    ["required"] = p.Source == ApiParameterSource.FromBody || path.Contains("{" + p.Name + "}") || !(p.ParameterDescriptor?.IsOptional ?? true)
                };
                // Body schemas carry only a type name here; Swashbuckle describes complex types
                // under definitions and refers to them.
                if (p.Source == ApiParameterSource.FromBody) parameter["schema"] = new JObject { ["type"] = TypeName(type) };
                else parameter["type"] = TypeName(type);
                parameters.Add(parameter);
            }
            // Every operation gets the single 200 response here; Swashbuckle derives responses
            // from the action, such as 204 for one returning void.
            return new JObject
            {
                ["tags"] = new JArray(description.ActionDescriptor.ControllerDescriptor.ControllerName),
                ["operationId"] = description.ActionDescriptor.ControllerDescriptor.ControllerName + "_" + description.ActionDescriptor.ActionName,
                ["parameters"] = parameters,
                ["responses"] = new JObject { ["200"] = new JObject { ["description"] = "OK" } }
            };
        }

        /// <summary>
        /// Gives no format; Swashbuckle adds one, such as int32 or date-time.
        /// </summary>
        private static string TypeName(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(bool)) return "boolean";
            if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte)) return "integer";
            if (type == typeof(double) || type == typeof(float) || type == typeof(decimal)) return "number";
            if (type == typeof(string) || type == typeof(Guid) || type == typeof(DateTime) || type.IsEnum) return "string";
            return typeof(System.Collections.IEnumerable).IsAssignableFrom(type) ? "array" : "object";
        }
    }

    internal class SwaggerUiHandler : HttpMessageHandler
    {
        private readonly SwaggerUiConfig config;
        private readonly string version;

        public SwaggerUiHandler(SwaggerUiConfig config, string version)
        {
            this.config = config;
            this.version = version;
        }

        /// <summary>
        /// Every path under swagger/ui gets this one page; Swashbuckle serves the swagger-ui files
        /// and its index page from embedded resources.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var settings = JsonConvert.SerializeObject(new { docs = request.GetRequestContext().VirtualPathRoot.TrimEnd('/') + "/swagger/docs/" + version, keyName = config.ApiKeyName, keyIn = config.ApiKeyIn });
            var page = $@"<!DOCTYPE html>
<html><head><meta charset=""utf-8""><title>{WebUtility.HtmlEncode(config.Title)}</title></head>
<body><h1>{WebUtility.HtmlEncode(config.Title)}</h1>
<div id=""key""></div><div id=""ops""></div>
<script>
var s = {settings}, key = null;
function el(tag, text) {{ var e = document.createElement(tag); if (text) e.textContent = text; return e; }}
if (s.keyName) {{ key = el('input'); key.placeholder = s.keyName + ' (' + s.keyIn + ')'; document.getElementById('key').appendChild(key); }}
fetch(s.docs).then(function (r) {{ return r.json(); }}).then(function (doc) {{
  document.getElementById('ops').appendChild(el('p', doc.info.title + ' ' + doc.info.version));
  Object.keys(doc.paths).forEach(function (path) {{ Object.keys(doc.paths[path]).forEach(function (method) {{
    var op = doc.paths[path][method], box = el('details'), out = el('pre'), inputs = {{}};
    box.appendChild(el('summary', method.toUpperCase() + ' ' + path));
    op.parameters.forEach(function (p) {{ var i = el(p.in == 'body' ? 'textarea' : 'input'); i.placeholder = p.name + ' (' + p.in + ')'; inputs[p.name] = i; box.appendChild(i); }});
    var send = el('button', 'Send'); box.appendChild(send); box.appendChild(out);
    send.onclick = function () {{
      var url = doc.basePath.replace(/\/$/, '') + path, query = [], headers = {{ 'Content-Type': 'application/json' }}, body;
      op.parameters.forEach(function (p) {{ var v = inputs[p.name].value;
        if (p.in == 'path') url = url.replace('{{' + p.name + '}}', encodeURIComponent(v));
        else if (p.in == 'query' && v) query.push(p.name + '=' + encodeURIComponent(v));
        else if (p.in == 'body') body = v; }});
      if (key && key.value) {{ if (s.keyIn == 'header') headers[s.keyName] = key.value; else query.push(s.keyName + '=' + encodeURIComponent(key.value)); }}
      if (query.length) url += '?' + query.join('&');
      fetch(url, {{ method: method.toUpperCase(), headers: headers, body: body }})
        .then(function (r) {{ return r.text().then(function (t) {{ out.textContent = r.status + ' ' + r.statusText + '\n' + t; }}); }});
    }};
    document.getElementById('ops').appendChild(box);
  }}); }});
}});
</script></body></html>";
            return Task.FromResult(new HttpResponseMessage { Content = new StringContent(page, Encoding.UTF8, "text/html") });
        }
    }
}
