/*
 * Hands EF Core a SchemaAwareCacheKey for each context, so the cached model depends on the schema
 * as well as the context type.
 */
namespace BiPortal.Classes.SchemaAware
{
    #region Using Directives

    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;

    #endregion

    public class SchemaAwareCacheKeyFactory : IModelCacheKeyFactory
    {
        public object Create(DbContext context) => new SchemaAwareCacheKey(context);
    }
}
