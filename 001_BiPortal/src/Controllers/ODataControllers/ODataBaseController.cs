/*
 * Base class for the OData controllers that requires bearer authentication and gives each
 * controller instance its own database context, which is disposed along with the controller.
 */
using BiPortal.Models;
using Microsoft.AspNet.OData;
using System.Web.Http;

namespace BiPortal.Controllers.ODataControllers
{
    [HostAuthentication("OAuth2Bearer")]
    public class ODataBaseController : ODataController
    {
        protected BiPortalDbContext db = new BiPortalDbContext();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                db.Dispose();
            }

           base.Dispose(disposing);
        }
    }
}
