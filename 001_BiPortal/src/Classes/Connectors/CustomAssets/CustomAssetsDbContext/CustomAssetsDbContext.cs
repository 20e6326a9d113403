/*
 * Maps the external custom-assets tables for Entity Framework Core, placing every entity's table
 * in a schema chosen when the context is constructed, and provides a design-time factory for
 * tooling.
 */
using BiPortal.Classes.Connectors.CustomAssets.CustomAssetsEntities;
using BiPortal.Classes.SchemaAware;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using System.Configuration;

namespace BiPortal.Classes.Connectors.CustomAssets.CustomAssetsDbContext
{
    /// <summary>
    /// Schema is fixed at construction and read when OnModelCreating builds the model.
    /// </summary>
    public class CustomAssetsDbContext : DbContext, IDbSchemaAwareContext
    {
        public string Schema { get; }

        /// <summary>
        /// Uses the dbo schema; the design-time factory calls this constructor.
        /// </summary>
        public CustomAssetsDbContext(DbContextOptions options) : base(options)
        {
            Schema = "dbo";
        }

        public CustomAssetsDbContext(DbContextOptions options, string schema) : base(options)
        {
            Schema = schema;
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            //Atribui o schema do banco
            modelBuilder.HasDefaultSchema(Schema);

            // Each table is mapped to the same schema explicitly, in addition to the default
            // schema set above.
            modelBuilder.Entity<Asset>().ToTable("Assets", Schema);
            modelBuilder.Entity<AssetExpert>().ToTable("AssetExperts", Schema);
            modelBuilder.Entity<AssetTag>().ToTable("AssetTags", Schema);
            modelBuilder.Entity<AssetTerm>().ToTable("AssetTerms", Schema);
            modelBuilder.Entity<AssetEmbedParameter>().ToTable("AssetEmbedParameters", Schema);
            modelBuilder.Entity<ExportedTerm>().ToTable("ExportedTerms", Schema);
            modelBuilder.Entity<ExportedTag>().ToTable("ExportedTags", Schema);
        }

        public DbSet<Asset> Assets { get; set; }
        public DbSet<AssetExpert> AssetExperts { get; set; }
        public DbSet<AssetTag> AssetTags { get; set; }
        public DbSet<AssetTerm> AssetTerms { get; set; }
        public DbSet<AssetEmbedParameter> AssetEmbedParameters { get; set; }
        public DbSet<ExportedTerm> ExportedTerms { get; set; }
        public DbSet<ExportedTag> ExportedTags { get; set; }
    }


    public class CustomAssetsDbContextFactory : IDesignTimeDbContextFactory<CustomAssetsDbContext>
    {
        /// <summary>
        /// Requires a CustomAssetsDb entry among the application's connection strings, and the
        /// context it returns uses the dbo schema.
        /// </summary>
        public CustomAssetsDbContext CreateDbContext(string[] args)
        {
            var connSettings = ConfigurationManager.ConnectionStrings["CustomAssetsDb"];

            DbContextOptionsBuilder<CustomAssetsDbContext> optionsBuilder = new DbContextOptionsBuilder<CustomAssetsDbContext>();
            optionsBuilder.UseSqlServer(connSettings.ConnectionString);

            return new CustomAssetsDbContext(optionsBuilder.Options);
        }
    }
}
