/*
 * Lets EF Core migrations receive the running DbContext so they can use its schema. Suppose a
 * migration class has a constructor taking IDbSchemaAwareContext and the current context
 * implements that interface. The migration is then created through that constructor with the
 * context. Otherwise creation falls back to the base class and its parameterless construction.
 */
namespace BiPortal.Classes.SchemaAware
{
    #region Using Directives

    using System;
    using System.Reflection;

    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Diagnostics;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using Microsoft.EntityFrameworkCore.Migrations.Internal;

    #endregion

    public class DbSchemaAwareMigrationAssembly : MigrationsAssembly
    {
        private readonly DbContext _context;

        public DbSchemaAwareMigrationAssembly(
            ICurrentDbContext currentContext,
            IDbContextOptions options,
            IMigrationsIdGenerator idGenerator,
            IDiagnosticsLogger<DbLoggerCategory.Migrations> logger)
            : base(currentContext, options, idGenerator, logger)
        {
            _context = currentContext.Context;
        }

        public override Migration CreateMigration(TypeInfo migrationClass, string activeProvider)
        {
            if (activeProvider == null)
            {
                throw new ArgumentNullException(nameof(activeProvider));
            }

            if (migrationClass.GetConstructor(new[] { typeof(IDbSchemaAwareContext) }) != null &&
                _context is IDbSchemaAwareContext context)
            {
                var instance = (Migration)Activator.CreateInstance(migrationClass.AsType(), context);

                // Set here because this path skips the base method that would otherwise assign it.
                instance.ActiveProvider = activeProvider;

                return instance;
            }
              
            return base.CreateMigration(migrationClass, activeProvider);
        }
    }
}
