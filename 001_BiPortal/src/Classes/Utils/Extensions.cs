/*
 * Collects shared helpers: string-to-enum and JSON read and serialize extension methods, a Web API
 * authorize attribute that checks role flags, and comparers that compare items by a key.
 * BipAuthorize runs the authorization flow itself: an anonymous action or controller skips it, a
 * fixed set of controller types passes outright, and every other request goes to
 * Security.BipAuthorizeHandler, which is given AllowedRoles and the base attribute's own check.
 * CurUserInRole reads the current user's roles from the AppRoleFlag claim and falls back to the
 * database when that claim is absent.
 */
using BiPortal.Models.Enums;
using BiPortal.Models.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Controllers;

namespace BiPortal.Classes.Utils
{
    public static class Extensions
    {
        public static T ParseEnum<T>(this string value)
        {
            // Matching ignores case; a name that is not a member throws ArgumentException, and
            // comma-separated names are accepted for flag enums.
            return (T)Enum.Parse(typeof(T), value, true);
        }

        public static T GetValueAsType<T>(this JObject obj, string tokenName)
        {
            // The JObject indexer gives null for a missing property, which becomes the exception
            // below; a present property is converted by Value<T>, which throws if the conversion
            // fails.
            JToken obToken = obj[tokenName];
            if (obToken != null)
                return obToken.Value<T>();
            else
                throw new Exception("Missing configuration parameter: " + tokenName + ", aborting sync.");

        }

        /// <summary>
        /// Same lookup as GetValueAsType, but a missing property returns default(T): null for
        /// reference types, zero for numbers and false for bool.
        /// </summary>
        public static T GetDefaultValueAsType<T>(this JObject obj, string tokenName)
        {
            JToken obToken = obj[tokenName];
            if (obToken != null)
                return obToken.Value<T>();

            // Null is the default
            return default(T);
        }

        public static string SerializeValues<T>(this List<T> value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static string SerializeValue<T>(this T value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }

    /// <summary>
    /// AllowMultiple is false, so a class or method can carry only one instance.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public class BipAuthorize : AuthorizeAttribute
    {
        /// <summary>
        /// Passed to the handler as the role flags that may reach the target.
        /// </summary>
        public RoleTypes AllowedRoles { get; set; }

        /// <summary>
        /// Order matters: the null check, then the anonymous skip, then the role check; a failure
        /// goes to HandleUnauthorizedRequest, which on the base attribute sets a 401 response.
        /// </summary>
        public override void OnAuthorization(HttpActionContext actionContext)
        {
            if (actionContext == null)
            {
                throw new ArgumentNullException(nameof(actionContext));
            }

            if (SkipAuthorization(actionContext))
            {
                return;
            }

            if (!IsAuthorized(actionContext))
            {
                HandleUnauthorizedRequest(actionContext);
            }
        }

        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            // Exempt controllers short-circuit, so no handler is built for them. The base check is
            // passed as a delegate because base.IsAuthorized is protected and the handler class
            // cannot call it directly.
            return IgnoreGlobalFilter(actionContext) || new Security.BipAuthorizeHandler(AllowedRoles, IsBaseAuthorized).IsAuthorized(actionContext);
        }

        private bool IgnoreGlobalFilter(HttpActionContext actionContext)
        {
            // An is check also matches subclasses, so any controller deriving from one of these
            // types, such as ODataBaseController or BaseBridgeController, is exempt too.
            return actionContext.ControllerContext.Controller is Microsoft.AspNet.OData.MetadataController
                || actionContext.ControllerContext.Controller is Controllers.External.ApiEntityController
                || actionContext.ControllerContext.Controller is Controllers.External.ApiCustomAttributeController
                || actionContext.ControllerContext.Controller is Controllers.ODataControllers.ODataBaseController
                || actionContext.ControllerContext.Controller is Controllers.External.ApiEntityTypeController
                || actionContext.ControllerContext.Controller is Controllers.BridgeControllers.BaseBridgeController;
        }

        private bool IsBaseAuthorized(HttpActionContext actionContext) =>  base.IsAuthorized(actionContext);
        
        private static bool SkipAuthorization(HttpActionContext actionContext)
        {
            System.Diagnostics.Contracts.Contract.Assert(actionContext != null);

            // AllowAnonymous on either the action or its controller skips every check, role checks
            // included.
            return actionContext.ActionDescriptor.GetCustomAttributes<AllowAnonymousAttribute>().Any() ||
                actionContext.ControllerContext.ControllerDescriptor.GetCustomAttributes<AllowAnonymousAttribute>().Any();
        }

        internal static bool CurUserInRole(RoleTypes role)
        {
            // Requires the current principal's identity to be a ClaimsIdentity, since its claims
            // are read next.
            var identity = System.Security.Claims.ClaimsPrincipal.Current.Identity as System.Security.Claims.ClaimsIdentity;
            RoleTypes roleTypes = RoleTypes.None;

            // A role flag already stored as a claim saves a database lookup.
            var roleValue = identity.Claims.FirstOrDefault(c => c.Type == "AppRoleFlag");
            if (roleValue != null)
            {
                // A claim value that fails to parse leaves roleTypes at the enum's default.
                Enum.TryParse(roleValue.Value, out roleTypes);
            }
            else
            {
                roleTypes = Security.BipAuthorizeHandler.GetRolesFromDb(identity);
            }

            return role.Intersect(roleTypes);
        }
    }

    /// <summary>
    /// Treats items as equal when their extracted keys are equal, and hashes by the key, so it
    /// works with Distinct, GroupBy and dictionaries. Comparing by an Id key, two objects with Id 5
    /// are equal even when their other fields differ.
    /// </summary>
    public class KeyEqualityComparer<T, TKey> : IEqualityComparer<T>
    {
        protected readonly Func<T, TKey> keyExtractor;

        public KeyEqualityComparer(Func<T, TKey> keyExtractor)
        {
            this.keyExtractor = keyExtractor;
        }

        public virtual bool Equals(T x, T y)
        {
            return keyExtractor(x).Equals(keyExtractor(y));
        }

        public int GetHashCode(T obj)
        {
            return keyExtractor(obj).GetHashCode();
        }
    }

    /// <summary>
    /// The IEquatable&lt;TKey&gt; constraint makes the same call bind to the typed Equals(TKey)
    /// overload instead of Equals(object), which avoids boxing value-type keys; hashing is
    /// inherited.
    /// </summary>
    public class StrictKeyEqualityComparer<T, TKey> : KeyEqualityComparer<T, TKey> where TKey : IEquatable<TKey>
    {
        public StrictKeyEqualityComparer(Func<T, TKey> keyExtractor) : base(keyExtractor)
        {
        }

        public override bool Equals(T x, T y)
        {
            return keyExtractor(x).Equals(keyExtractor(y));
        }
    }
}
