/*
 * Extends EF Core's model cache key with the context's schema. Contexts of one type but different
 * schemas then get separately built and cached models.
 */
namespace BiPortal.Classes.SchemaAware
{
    #region Using Directives

    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;

    #endregion

    public class SchemaAwareCacheKey : ModelCacheKey
    {
        #region Members

        private string _schema;

        #endregion

        #region Constructor

        public SchemaAwareCacheKey(DbContext context) : base(context)
        {
            // The context must implement IDbSchemaAwareContext. Otherwise the cast gives null and
            // this line throws NullReferenceException.
            _schema = (context as IDbSchemaAwareContext).Schema;
        }

        #endregion

        #region Protected Methods

        protected override bool Equals(ModelCacheKey other) => base.Equals(other) && (other as SchemaAwareCacheKey)?._schema == _schema;

        #endregion

        #region Public Methods

        public override int GetHashCode()
        {
            // The base hash is multiplied by 397 before the schema hash is XOR-ed in. A null
            // schema keeps the base hash times 397.
            var hashCode = base.GetHashCode() * 397;

            if (_schema != null)
            {
                hashCode ^= _schema.GetHashCode();
            }

            return hashCode;
        }

        #endregion
    }
}
