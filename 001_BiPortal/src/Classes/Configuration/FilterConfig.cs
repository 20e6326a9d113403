using System.Web.Mvc;

namespace BiPortal.Classes.Configuration
{
    /// <summary>
    /// Used by the dotnet framework and adds filters
    /// </summary>
    public class FilterConfig
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            // Unhandled MVC action exceptions are rendered through the error view rather than the
            // raw exception page.
            filters.Add(new HandleErrorAttribute());
            // Every MVC request must use HTTPS; plain HTTP requests are refused or redirected by
            // this filter.
            filters.Add(new RequireHttpsAttribute());
        }
    }
}
