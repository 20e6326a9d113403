using System.Web.Mvc;

namespace BiPortal.Controllers
{
    /// <summary>
    /// The page HomeController sends a user to whose session has no cached claims.
    /// </summary>
    public class AccountController : Controller
    {
        [AllowAnonymous]
        [Route("Account/InvalidSession")]
        public ActionResult InvalidSession()
        {
            return View();
        }
    }
}
