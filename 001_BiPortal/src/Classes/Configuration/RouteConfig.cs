using System.Web.Mvc;
using System.Web.Routing;

namespace BiPortal.Classes.Configuration
{
    /// <summary>
    /// Used by the dotnet framework and adds routes
    /// </summary>
    public class RouteConfig
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            // Keeps .axd handler requests out of MVC routing so they reach their own handlers.
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            // Only attribute routes are mapped for MVC, so a controller action without a route
            // attribute is unreachable.
            routes.MapMvcAttributeRoutes();
        }
    }
}
