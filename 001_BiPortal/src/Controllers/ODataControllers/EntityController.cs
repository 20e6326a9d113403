/*
 * Serves glossary entities read-only over OData to glossary readers or to callers with the
 * glossary API scope. The list action returns the whole set as a query that EnableQuery then
 * filters, and the keyed action wraps the single match in SingleResult.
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
    [SharedAuth(AllowedRoles = RoleTypes.GlossaryReader, AllowedApiScopes = ApiScope.Glossary)]
    public class EntityController : ODataBaseController
    {
        [EnableQuery]
        public IQueryable<Entity> Get()
        {
            return db.Entity;
        }

        [EnableQuery]
        public SingleResult<Entity> Get([FromODataUri] int key)
        {
            IQueryable<Entity> result = db.Entity.Where(p => p.Id == key);
            return SingleResult.Create(result);
        }
    }
}
