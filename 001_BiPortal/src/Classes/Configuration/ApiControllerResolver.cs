using System;
using System.Web.Http.Dispatcher;

namespace BiPortal.Classes.Configuration
{
    /// <summary>
    /// A custom controller resolver for the Web Api
    /// Used to remove ODataController http endpoints from the WebApi routing
    /// </summary>
    public class ApiControllerResolver : DefaultHttpControllerTypeResolver
    {
        /// <summary>
        /// Passes the predicate to the base resolver so that only types it accepts are found as Web
        /// API controllers.
        /// </summary>
        public ApiControllerResolver() : base(IsHttpEndpoint) { }

        /// <summary>
        /// Accepts only public, concrete classes that derive from BaseController or
        /// ODataBaseController; every other type is left out of controller discovery.
        /// </summary>
        internal static bool IsHttpEndpoint(Type t)
        {
            if (t == null)
            {
                // A null type is rejected outright instead of being treated as a non-controller.
                throw new ArgumentNullException("t");
            }
            return t.IsClass && t.IsVisible && !t.IsAbstract &&
                (typeof(Controllers.WebApiControllers.BaseController).IsAssignableFrom(t) ||
                typeof(Controllers.ODataControllers.ODataBaseController).IsAssignableFrom(t));
        }
    }
}
