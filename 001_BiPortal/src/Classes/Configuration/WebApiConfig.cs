/*
 * Configures Web API in one pass: optional host-authentication suppression, JSON output settings,
 * attribute routes, a global authorization filter, two OData services, a default route and rate
 * limiting. Attribute routes are registered ahead of the OData and conventional routes. Both OData
 * models expose the same three entity sets. The external model also adds the unmapped AssetName
 * property to two of them.
 */
using System.Linq;
using System.Net.Http.Headers;
using System.Web.Http;
using BiPortal.Classes.Utils;
using WebApiThrottle;
using BiPortal.Classes.DirectoryServices;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Extensions;
using BiPortal.Models.Entities;
using Newtonsoft.Json.Serialization;
using System.Net.Http.Formatting;
using Formatting = Newtonsoft.Json.Formatting;
using ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling;

namespace BiPortal.Classes.Configuration
{
    /// <summary>
    /// WebApi configuration
    /// </summary>
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // When this is false, the host's own authentication still applies to Web API requests.
            if (DirectoryServicesFactory.ShouldSuppressDefaultAuthOnWebApi)
            {
                // Web API configuration and services
                // Configure Web API to not use the host authentication mechanism. This is
                // necessary when Bearer token authentication is used in production mode.
                config.SuppressDefaultHostAuthentication();

            }

            // Adding text/html lets browser requests that ask for HTML get JSON back rather than
            // XML.
            config.Formatters.JsonFormatter.SupportedMediaTypes.Add(new MediaTypeHeaderValue("text/html"));

            // Web API configuration
            config.Formatters.JsonFormatter.SerializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
            // Output is indented, reference loops are skipped instead of raising an error, and
            // property names become camelCase, so AssetName is written as assetName.
            config.Formatters.JsonFormatter.SerializerSettings.Formatting = Formatting.Indented;
            config.Formatters.JsonFormatter.SerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();

            // Attribute routing
            config.MapHttpAttributeRoutes();

            // As a global filter, BipAuthorize runs for every Web API action, including OData
            // controllers.
            config.Filters.Add(new BipAuthorize());

            // OData
            ConfigureInternalODataController(config);
            // Both OData services are mapped before DefaultApi, so requests under api/OData and
            // api/External match their OData routes first.
            ConfigureExternalODataController(config);

            
            // Web API routes
            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );

            //Configure Rate Limit for all Filters
            ConfigureRateLimitFilters(config);
        }

        /// <summary>
        /// Limits apply per client key, and ClientRules adds an entry for the configured header
        /// key. With StackBlockedRequests, rejected calls still count, so a client that keeps
        /// retrying at the limit stays blocked. At 1 per second, a second call within the same
        /// second is rejected. Counters live in the in-process cache, so each server counts on its
        /// own.
        /// </summary>
        private static void ConfigureRateLimitFilters(HttpConfiguration config)
        {
            var rateLimitingHeaderKey = DirectoryServicesFactory.RateLimitingHeaderKey;
            config.Filters.Add(new ThrottlingFilter
            {
                Policy = new ThrottlePolicy(perSecond: 1, perMinute: 20, perHour: 100, perDay: 2000, perWeek: 10000)
                {
                    ClientThrottling = true,
                    ClientRules = new System.Collections.Generic.Dictionary<string, RateLimits> { { rateLimitingHeaderKey, new RateLimits() } },
                    StackBlockedRequests = true,
                },
                Repository = new CacheRepository()
            });
        }

        private static void ConfigureInternalODataController(HttpConfiguration config)
        {
            var modelBuilder = new ODataConventionModelBuilder();

            // These query options, including MaxTop(null), which removes the cap on $top, are set
            // on the shared configuration, so both OData routes get them.
            config.Count()
                  .Filter()
                  .OrderBy()
                  .Expand()
                  .Select()
                  .MaxTop(null);

            // Page(null, null) sets neither a max top nor a page size for the type, so results are
            // not split into pages.
            modelBuilder.EntitySet<UsageLog>("UsageLog").EntityType.Page(null, null);
            modelBuilder.EntitySet<AssetUsage>("AssetUsage").EntityType.Page(null, null);
            modelBuilder.EntitySet<Models.Entities.Entity>("Entity").EntityType.Page(null, null);

            // Entity sets resolve under this prefix, for example api/OData/UsageLog.
            config.MapODataServiceRoute("ODataRoute", "api/OData", modelBuilder.GetEdmModel());
        }

        private static void ConfigureExternalODataController(HttpConfiguration config)
        {
            var modelBuilder = new ODataConventionModelBuilder();

            config.Count()
                  .Filter()
                  .OrderBy()
                  .Expand()
                  .Select()
                  .MaxTop(null);
            //Page size for the UsageLog
            modelBuilder.EntitySet<UsageLog>("UsageLog").EntityType.Page(null, null);
            // AssetName has to be added by hand because the convention builder does not map it.
            // This must come after EntitySet has registered UsageLog.
            modelBuilder.AddNotMappedProperty<UsageLog>("AssetName");

            modelBuilder.EntitySet<AssetUsage>("AssetUsage").EntityType.Page(null, null);
            modelBuilder.AddNotMappedProperty<AssetUsage>("AssetName");

            modelBuilder.EntitySet<Models.Entities.Entity>("Entity").EntityType.Page(null, null);

            // Same entity sets as the internal service, but under api/External; the route name
            // must stay different from ODataRoute.
            config.MapODataServiceRoute("ODataRouteExternal", "api/External", modelBuilder.GetEdmModel());


        }

        /// <summary>
        /// Finds the structural type already built for TEntity and adds the named CLR property to
        /// it. First throws if TEntity was never registered, and GetProperty returns null for a
        /// name that does not exist.
        /// </summary>
        private static ODataModelBuilder AddNotMappedProperty<TEntity>(this ODataConventionModelBuilder builder, string propertyName) where TEntity : class
        {
            var relatedType = typeof(TEntity);
            var odataDefintion = builder.StructuralTypes.First(t => t.ClrType == relatedType);
            odataDefintion.AddProperty(relatedType.GetProperty(propertyName));

            return builder;
        }
    }
}
