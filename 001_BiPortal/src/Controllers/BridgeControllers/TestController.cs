/*
 * Offers GET api/bridge/test under the Bridge API scope, which returns an empty 200 OK so a caller
 * can check it reaches the bridge API.
 */
using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using System.Net.Http;
using System.Web.Http;
using System.Data.Entity;
using IdentityModel.Client;

namespace BiPortal.Controllers.BridgeControllers
{
    [Route("api/bridge/test")]
    [BipApiAuthKey(AllowedApiScopes = ApiScope.Bridge)]
    public class TestController : BaseBridgeController
    {
        [HttpGet]
        public IHttpActionResult TestConnection()
        {
            return Ok();
        }
    }
}
