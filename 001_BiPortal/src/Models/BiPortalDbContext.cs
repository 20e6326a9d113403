/*
 * Entity Framework 6 context for the portal database: it exposes one DbSet per stored entity and
 * shapes the model while building it. OnModelCreating adds the source-system and cascade-delete
 * rules from ModelBuilderExtensions, keeps table names singular, and copies each
 * SqlDefaultValueAttribute into a "SqlDefaultValue" column annotation. CustomSqlGenerator later
 * reads that annotation and turns it into a SQL column default. SaveChanges flattens validation
 * failures into one message.
 */
namespace BiPortal.Models
{
    using BiPortal.Models.Entities;
    using BiPortal.Models.Extensions;
    using System.Data.Entity;
    using System.Data.Entity.Migrations;
    using System.Linq;

    // We inherit from DbContext instead of IdentityDbContext (to which our DbContext would usually inherit)
    // This is because we've studied the IdentityDbContext class and it contains links to IdentityUser & other classes etc. which we don't want (i.e. there is no need for these tables, etc.)
    // REFERENCE: https://www.asp.net/identity/overview/extensibility/upgrade-identity-1-to-identity-2
    public class BiPortalDbContext : DbContext
    {
        /// <summary>
        /// The "name=" form tells EF to look up a connection string called BiPortalDb in the
        /// application config and fail if none exists, rather than treating the text as a database
        /// name.
        /// </summary>
        public BiPortalDbContext() : base("name=BiPortalDb")
        {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Both extension calls come before the base call, so the relationships they configure
            // are part of the model before EF finishes building it.
            modelBuilder.AddSourcedRecordRules();
            modelBuilder.AddOptionalCascadeDeleteRules();
            // With pluralizing removed, each table takes its entity class name unchanged, so
            // Entity maps to table Entity. The raw SQL in DbSetExtensions depends on this when it
            // names the Entity and EntityEntity tables.
            modelBuilder.Conventions.Remove<System.Data.Entity.ModelConfiguration.Conventions.PluralizingTableNameConvention>();
            // For each property that has a SqlDefaultValueAttribute, this adds an annotation named
            // "SqlDefaultValue" holding the attribute's DefaultValue string. Single() throws if a
            // property has more than one such attribute. The annotation name must match the key
            // that CustomSqlGenerator reads.
            modelBuilder.Conventions.Add(new System.Data.Entity.ModelConfiguration.Conventions.AttributeToColumnAnnotationConvention<SqlDefaultValueAttribute, string>(
                "SqlDefaultValue", (p, attributes) => attributes.Single().DefaultValue));

            base.OnModelCreating(modelBuilder);
        }

        // This property/DbSet represents term sets in the DabaBase
        public DbSet<TermSet> TermSets { get; set; }

        public DbSet<Term> Terms { get; set; }

        public DbSet<Ticket> Tickets { get; set; }

        public DbSet<AppRole> AppRoles { get; set; }

        public DbSet<Tile> Tiles { get; set; }

        public DbSet<TileFace> TileFaces { get; set; }

        public DbSet<TileLayout> TileLayouts { get; set; }

        public DbSet<StoredFile> Files { get; set; }

        public DbSet<Thread> Threads { get; set; }

        public DbSet<Comment> Comments { get; set; }

        public DbSet<OAuthToken> OAuthTokenCaches { get; set; }

        public DbSet<UserConfig> UserConfigs { get; set; }

        public DbSet<UserFavourites> UserFavourites { get; set; }

        public DbSet<AppRoleAudience> AppRoleAudiences { get; set; }

        // Represents all assets that are stored in Business Intelligence Portal
        public DbSet<BIAsset> BIAssets { get; set; }

        public DbSet<BIAssetType> BIAssetTypes { get; set; }

        public DbSet<SourceSystem> SourceSystems { get; set; }

        public DbSet<SyncHistory> SyncHistories { get; set; }

        public DbSet<TrustedRootCertificate> TrustedRootCertificates { get; set; }

        public DbSet<AppRoleCache> AppRolesCache { get; set; }

        public DbSet<TicketNote> TicketNotes { get; set; }

        public DbSet<SystemInstance> SystemInstance { get; set; }

        public DbSet<Branding> Branding { get; set; }

        public DbSet<SearchResult> SearchResults { get; set; }

        public DbSet<ResourceFile> ResourceFiles { get; set; }

        public DbSet<OAuthProxy> OAuthProxies { get; set; }

        public DbSet<Tag> Tags { get; set; }

        public DbSet<AzureEndPoint> AzureEndPoint { get; set; }

        public DbSet<UserClaimCache> UserClaimCache { get; set; }

        public DbSet<AssetLibrary> AssetLibraries { get; set; }

        public DbSet<HttpCall> HttpCalls { get; set; }

        public DbSet<UsageLog> UsageLogs { get; set; }

        public DbSet<AssetUsage> AssetUsages { get; set; }

        public DbSet<SeedUpdate> SeedUpdates { get; set; }

        public DbSet<Connection> Connections { get; set; }

        public DbSet<MailTemplate> MailTemplates { get; set; }

        public DbSet<Entity> Entity { get; set; }
        public DbSet<CustomAttribute> CustomAttributes { get; set; }
        public DbSet<CustomAttributeType> CustomAttributeTypes { get; set; }
        public DbSet<ApiKey> ApiKey { get; set; }
        public DbSet<TermAudience> TermAudiences { get; set; }
        public DbSet<TermManager> TermManagers { get; set; }
        public DbSet<ServerLicence> ServerLicences { get; set; }
        public DbSet<ThreadSubscriber> ThreadSubscribers { get; set; }
        public DbSet<StoredNotification> StoredNotifications { get; set; }
        public DbSet<AppNavigationPanel> AppNavigationPanels { get; set; }
        public DbSet<DraftArea> DraftAreas { get; set; }
        public DbSet<DraftAreaAudience> DraftAreaAudiences { get; set; }

        /// <summary>
        /// Only the synchronous save is overridden, so SaveChangesAsync still throws the original
        /// validation exception unchanged.
        /// </summary>
        public override int SaveChanges()
        {
            try
            {
                return base.SaveChanges();
            }
            catch (System.Data.Entity.Validation.DbEntityValidationException ex)
            {
                // This joins every error message from every entity, in order. For example, "Name
                // is required" on one entity and "Code is too long" on another become "Name is
                // required; Code is too long".
                string msg = string.Join("; ", ex.EntityValidationErrors.SelectMany(x => x.ValidationErrors).Select(x => x.ErrorMessage));
                // The new exception carries only the joined text, without the original per-entity
                // error collection or an inner exception.
                throw new System.Data.Entity.Validation.DbEntityValidationException(msg);
            }
        }
    }
}
