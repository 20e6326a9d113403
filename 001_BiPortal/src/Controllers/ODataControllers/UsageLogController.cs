/*
 * Exposes usage log entries with their related asset over OData, limited to administrators or to
 * callers with the usage scope.
 */
using BiPortal.Classes.Utils;
using BiPortal.Models.DTOs.Assets;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using BiPortal.Models.Extensions;
using Microsoft.AspNet.OData;
using System.Data.Entity;
using System.Linq;
using System.Web.Http;

namespace BiPortal.Controllers.ODataControllers
{
    [SharedAuth(AllowedRoles = RoleTypes.Administrator, AllowedApiScopes = ApiScope.Usage)]
    public class UsageLogController : ODataBaseController
    {
        protected UsageLogDetails log = new UsageLogDetails();

        [EnableQuery]
        public IQueryable<UsageLog> Get()
        {
            return db.UsageLogs.Include(x => x.BIAsset);
        }

        [EnableQuery]
        public SingleResult<UsageLog> Get([FromODataUri] int key)
        {
            IQueryable<UsageLog> result = db.UsageLogs.Include(x => x.BIAsset).Where(p => p.Id == key);
            // SingleResult lets the OData layer answer 404 when no entry has this key, instead of
            // returning an empty list.
            return SingleResult.Create(result);
        }
    }
}
