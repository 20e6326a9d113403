/*
 * Serves directory lookups (single user, group members, signed-in user, users, groups or
 * principals matched by name fragment, and objects by id list) as Web API endpoints, along with
 * configuration and diagnostic reads. Each lookup action gets an actions object from
 * DirectoryServicesFactory.GetActions(), awaits one call on it and returns the result, mostly
 * ordered by DisplayName. Every action declares its allowed roles through BipAuthorize. Where a
 * try block is present, only HttpException is caught and turned into a response carrying its
 * status code and message, so any other exception leaves the action unhandled.
 */
using BiPortal.Classes.DirectoryServices;
using BiPortal.Classes.Utils;
using BiPortal.Models.DTOs;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace BiPortal.Controllers.WebApiControllers
{
    /// <summary>
    /// The db field used by the membership debug action is not declared here, so it comes from
    /// BaseController.
    /// </summary>
    public class DirectoryServicesController: BaseController
    {
        /* All actions using IDirectoryActions
         * - GetUser("Upn or ObjectId")
         * - GetMembersByGroup("ObjectId")
         * - GetSignedInUser()
         * - GetPrincipalsbyNameFragment()
         * - GetUsersbyNameFragment()
         * - GetGroupsbyNameFragment()
        */

        [HttpGet]
        [Route("api/DirectoryServices/GetUser/{idOrUpn}")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        public async Task<HttpResponseMessage> GetUser(string idOrUpn)
        {
            // The catch below handles only HttpException; any other exception from the factory or
            // the lookup leaves this action unhandled.
            try
            {
                var directoryActions = DirectoryServicesFactory.GetActions();
                var user = await directoryActions.GetUser(idOrUpn);

                return Request.CreateResponse(HttpStatusCode.OK, user);
            }
            catch (HttpException ex)
            {
                // GetHttpCode() returns an int that is cast straight to HttpStatusCode, so a 404
                // raised by the lookup reaches the client as a 404 with the exception message as
                // its body.
                return Request.CreateResponse((HttpStatusCode)ex.GetHttpCode(), ex.Message);
            }
        }

        [HttpGet]
        [Route("api/DirectoryServices/getMembersByGroup/{groupObjectId}")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        public async Task<HttpResponseMessage> GetMembersByGroup(string groupObjectId)
        {
            // This action has no try block, so an HttpException from the lookup is not turned into
            // a status response here.
            var directoryActions = DirectoryServicesFactory.GetActions();
            var users = await directoryActions.GetMembersByGroup(groupObjectId);

            // OrderBy is deferred, so the members are sorted only when the response content is
            // serialized, using the default string comparer on DisplayName.
            return Request.CreateResponse(HttpStatusCode.OK, users.OrderBy(x => x.DisplayName));
        }

        [HttpGet]
        [Route("api/DirectoryServices/GetSignedInUser")]
        [BipAuthorize(AllowedRoles = RoleTypes.None)]
        public async Task<IHttpActionResult> GetSignedInUser()
        {
            var directoryActions = DirectoryServicesFactory.GetActions();
            var currentUser = await directoryActions.GetSignedInUser();

            return Ok(currentUser);
        }

        [HttpGet]
        [Route("api/DirectoryServices/GetPrincipalsByNameFragment")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer | RoleTypes.GlossaryReader)]
        public async Task<HttpResponseMessage> GetPrincipalsByNameFragment()
        {
            try
            {
                // The key match ignores case, so "Fragment" and "fragment" both work, and with
                // repeated keys the first one wins. First throws InvalidOperationException when no
                // such key exists, and the HttpException catch does not handle that.
                var pair = ControllerContext.Request.GetQueryNameValuePairs().First(x => x.Key.ToLowerInvariant() == "fragment");
                var directoryActions = DirectoryServicesFactory.GetActions();
                var principals = await directoryActions.GetPrincipalsByNameFragment(pair.Value);

                return Request.CreateResponse(HttpStatusCode.OK, principals.OrderBy(x => x.DisplayName));
            }
            catch (HttpException ex)
            {
                return Request.CreateResponse((HttpStatusCode)ex.GetHttpCode(), ex.Message);
            }
        }

        [HttpGet]
        [Route("api/DirectoryServices/GetUsersByNameFragment")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer | RoleTypes.GlossaryReader)]
        public async Task<HttpResponseMessage> GetUsersByNameFragment()
        {
            try
            {
                // Same fragment lookup as in GetPrincipalsByNameFragment, with the same rules on
                // case, duplicates and a missing key.
                var pair = ControllerContext.Request.GetQueryNameValuePairs().First(x => x.Key.ToLowerInvariant() == "fragment");
                var directoryActions = DirectoryServicesFactory.GetActions();
                var users = await directoryActions.GetUsersByNameFragment(pair.Value);

                return Request.CreateResponse(HttpStatusCode.OK, users.OrderBy(x => x.DisplayName));
            }
            catch (HttpException ex)
            {
                return Request.CreateResponse((HttpStatusCode)ex.GetHttpCode(), ex.Message);
            }
        }

        [HttpGet]
        [Route("api/DirectoryServices/GetGroupsByNameFragment")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer | RoleTypes.GlossaryReader)]
        public async Task<HttpResponseMessage> GetGroupsByNameFragment()
        {
            try
            {
                // Same fragment lookup as in the two actions above.
                var pair = ControllerContext.Request.GetQueryNameValuePairs().First(x => x.Key.ToLowerInvariant() == "fragment");
                var directoryActions = DirectoryServicesFactory.GetActions();
                var groups = await directoryActions.GetGroupsByNameFragment(pair.Value);

                return Request.CreateResponse(HttpStatusCode.OK, groups.OrderBy(x => x.DisplayName));
            }
            catch (HttpException ex)
            {
                return Request.CreateResponse((HttpStatusCode)ex.GetHttpCode(), ex.Message);
            }
        }

        [HttpPost]
        [Route("api/DirectoryServices/GetObjectsByObjectIds")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer | RoleTypes.GlossaryReader)]
        public async Task<HttpResponseMessage> GetObjectsByObjectIds(List<string> ObjectIds)
        {
            try
            {
                var directoryActions = DirectoryServicesFactory.GetActions();
                var objects = await directoryActions.GetObjectsByObjectIds(ObjectIds);

                return Request.CreateResponse(HttpStatusCode.OK, objects.OrderBy(x => x.DisplayName));
            }
            catch (HttpException ex)
            {
                return Request.CreateResponse((HttpStatusCode)ex.GetHttpCode(), ex.Message);
            }
        }

        /* Other actions */
        [HttpGet]
        [Route("api/DirectoryServices/DeploymentType")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        public string GetDeploymentType()
        {
            // Returns the enum member's name as text, not its numeric value.
            return DirectoryServicesFactory.DeploymentType.ToString();
        }

        [HttpGet]
        [Route("api/DirectoryServices/ClientId")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        public string GetClientId()
        {
            // The value is returned exactly as the factory holds it.
            return DirectoryServicesFactory.ClientId;
        }

        [HttpGet]
        [Route("api/DirectoryServices/GetClaims")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        public IEnumerable<Claim> GetClaims()
        {
            // Returns the full Claim objects of the current principal, unlike GetDebugClaims,
            // which reduces each claim to three fields.
            return ClaimsPrincipal.Current.Claims;
        }

        [HttpGet]
        [Route("api/DirectoryServices/debug/membership")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        public List<MembershipDebug> GetDebugMembership()
        {
            // ToList() loads every AppRoleAudiences row into memory first, so the Select that
            // builds one MembershipDebug per ObjectId runs in memory rather than in the database.
            var memberships = db.AppRoleAudiences.ToList()
                .Select(x => new MembershipDebug(x.ObjectId)).ToList();
            var directoryActions = DirectoryServicesFactory.GetActions();
            // The list is passed by ref, so GetMemberships may fill the entries in place or swap
            // in a different list; the action returns whatever memberships refers to once the call
            // finishes.
            directoryActions.GetMemberships(ref memberships);

            return memberships;
        }

        [HttpGet]
        [Route("api/DirectoryServices/debug/claims")]
        [BipAuthorize(AllowedRoles = RoleTypes.Consumer)]
        public IEnumerable<SimplifiedClaim> GetDebugClaims()
        {
            var identity = ClaimsPrincipal.Current.Identity as ClaimsIdentity;

            // Each claim is reduced to Type, Value and Issuer, dropping the other Claim
            // properties. The Select is deferred and runs only when the result is enumerated for
            // the response.
            return identity.Claims.Select(x => new SimplifiedClaim
            {
                Type = x.Type, 
                Value = x.Value, 
                Issuer = x.Issuer
            });
        }
    }
}
