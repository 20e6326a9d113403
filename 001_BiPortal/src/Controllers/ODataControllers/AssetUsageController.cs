/*
 * Exposes asset usage records read-only over OData to administrators or to callers with the usage
 * API scope. Both actions eager-load the related asset, and EnableQuery applies the client's OData
 * query options to the returned query before it runs.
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
    public class AssetUsageController : ODataBaseController
    {
        [EnableQuery]
        public IQueryable<AssetUsage> Get()
        {
            return db.AssetUsages.Include(x => x.BIAsset);
        }

        [EnableQuery]
        public SingleResult<AssetUsage> Get([FromODataUri] int key)
        {
            IQueryable<AssetUsage> result = db.AssetUsages.Include(x => x.BIAsset).Where(p => p.Id == key);
            return SingleResult.Create(result);
        }
    }
}
