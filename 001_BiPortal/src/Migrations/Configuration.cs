/*
 * Brings the database schema up to date and then fills it with default and upgrade data through
 * Entity Framework 6 migrations. RunMigrations builds this configuration and a DbMigrator, whose
 * Update applies pending migrations and then calls Seed with a context. Seed runs a fixed sequence
 * of steps that mostly check the database first, so existing rows are usually left alone, while
 * some steps refresh rows on every run: roles, the internal source system, templates and asset
 * types. Version upgrades are gated by the SeedVersion field, which GetSeedVersion loads before
 * any upgrade reads it and UpdateSeedVersion advances. Seed updates are gated by StoryId rows in
 * the SeedUpdates table, and several steps do nothing when NodeConfiguration.IsControl is true.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Infrastructure;
using System.Linq;
using BiPortal.Classes.DataGlossary;
using BiPortal.Classes.Notifications;
using BiPortal.Classes.Notifications.Services;
using BiPortal.Classes.Queries;
using BiPortal.Classes.SeedData;
using BiPortal.Classes.SeedUpdates;
using BiPortal.Classes.Upgrades;
using BiPortal.Classes.Utils;
using BiPortal.Models;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using BiPortal.Models.Extensions;

namespace BiPortal.Migrations
{
    internal sealed partial class Configuration : DbMigrationsConfiguration<BiPortalDbContext>
    {
        /// <summary>
        /// Seed version currently recorded for this database. GetSeedVersion loads it at the start
        /// of Seed, and UpdateSeedVersion advances it after each applied upgrade. RunVersionUpgrade
        /// reads it to decide whether an upgrade is skipped, so it must be set before
        /// PreSeedVersionSpecificUpdates runs.
        /// </summary>
        internal Version SeedVersion;

        public Configuration()
        {
            // Lets DbMigrator apply model changes that have no explicit migration class,
            // generating the schema change during Update.
            AutomaticMigrationsEnabled = true;
            // Without this, an automatic migration that would drop a column or table holding data
            // stops with an exception. With it, the change is applied and that data is lost.
            AutomaticMigrationDataLossAllowed = true;
            // Registers CustomSqlGenerator for the Microsoft.Data.SqlClient provider name, so
            // migration SQL for connections using that provider comes from it instead of the
            // default generator.
            SetSqlGenerator("Microsoft.Data.SqlClient", new Models.Extensions.CustomSqlGenerator());
        }

        /// <summary>
        /// Entry point for updating the database. It runs synchronously on the calling thread,
        /// including every seed step.
        /// </summary>
        internal static void RunMigrations()
        {
            // Execute Migrations
            var configuration = new Configuration();
            // The new Configuration carries the settings from the constructor. SeedVersion starts
            // unset and is filled during Seed.
            var migrator = new DbMigrator(configuration);
            // Applies pending migrations and then invokes Seed below with a context.
            migrator.Update();
        }

        /// <summary>
        /// Order matters here. GetSeedVersion must come before the upgrades that read SeedVersion.
        /// Term sets are created before their terms. SeedImages runs before SeedBrandingData, so on
        /// a fresh database the Files table is still empty when the tile images are checked. The
        /// pre-seed upgrades run before SeedUpdates, and the post-seed ones run after. Most steps
        /// call SaveChanges themselves, so a failure partway through leaves the earlier steps
        /// saved.
        /// </summary>
        protected override void Seed(BiPortalDbContext context)
        {
            // QueryQueue Stored Procedures and Functions
            InDbQueries.UpdateDb(context); // Stored Procedures, Functions and Triggers being run here

            //Identify Seed Version
            GetSeedVersion(context);

            //SeedSystemInstanceSettings
            SeedSystemInstanceSettings(context);

            //Roles
            SeedAppRoles(context);

            //SourceSystems
            SeedSourceSystems(context);

            //Terms
            SeedDefaultTerms(context);

            //Tiles
            SeedDefaultTileConfiguration(context);

            //BIAssetTypes
            SeedBIAssetTypes(context);
            
            //EntityTypes
            SeedEntityTypes(context);
            
            //Sample Entity (Data Glossary Data)
            SeedEntitySampleData(context);

            // Seed Default Images
            SeedImages(context);

            // Seed Default Branding
            SeedBrandingData(context);

            // Seed Default Templates
            SeedTemplates(context);
            
            // Specific Version Updates - Pre-Seed
            PreSeedVersionSpecificUpdates(context);
            
            // Seed Updates
            SeedUpdates(context);

            // Specific Version Updates - Post-Seed
            PostSeedVersionSpecificUpdates(context);
        }

        /// <summary>
        /// Runs only while the Branding table is empty: it inserts the default branding rows and a
        /// stored default logo. Once any Branding row exists, it returns at once, so neither the
        /// defaults nor the logo are added again.
        /// </summary>
        private void SeedBrandingData(BiPortalDbContext dbContext)
        {
            if (dbContext.Branding.Count() > 0) return;
            // Branding.DefaultValues supplies the rows. They are added together and saved below
            // before the logo row is created.
            var brandingConfigs = Branding.DefaultValues();
            dbContext.Branding.AddRange(brandingConfigs);

            //Seed Logo
            dbContext.SaveChanges(); // Required to save Branding changes so the referenced ID is correct for the StoredFile
            // The bytes come from the application's Content folder. The row is typed BrandingLogo,
            // which tells it apart from the TileImages rows that SeedImages adds.
            var defaultLogoPng = FileTools.ReadBytesForFile("~/Content/img/defaultlogo.png");
            var defaultLogoStoredFileType = new StoredFile
            {
                SourceSystemId = 1,
                Filename = "defaultlogo.png",
                Data = defaultLogoPng,
                FileType = StoredFileType.BrandingLogo,
                MimeType = "image/png"
            };
            // Like the other seeded files, the logo is attached to source system 1.
            dbContext.Files.Add(defaultLogoStoredFileType);
            
            // This second save commits the logo row.
            dbContext.SaveChanges();
        }

        /// <summary>
        /// Inserts a default value for each setting name that is not already present. Values
        /// already stored are never overwritten, because AddSystemInstanceItem only adds missing
        /// names. It then persists an SmtpMailServer through MailServerFactory and blocks on the
        /// returned task with GetAwaiter().GetResult(). Any exception from that call therefore
        /// surfaces here directly, not wrapped in an AggregateException.
        /// </summary>
        private void SeedSystemInstanceSettings(BiPortalDbContext dbContext)
        {
            // All values are stored as strings, for example "60" and "2.0", and are left for their
            // readers to parse.
            AddSystemInstanceItem(dbContext, "KeepUsageLog", "60");
            AddSystemInstanceItem(dbContext, "KeepAssetUsage", "2.0");
            AddSystemInstanceItem(dbContext, "ShowPopularKey", "true");
            AddSystemInstanceItem(dbContext, "ShowRecentKey", "true");
            AddSystemInstanceItem(dbContext, "DefaultAssetView", "Alphabetical");
            AddSystemInstanceItem(dbContext, "NavigationSlideoutStatus", "Show");
            AddSystemInstanceItem(dbContext, "AssetBoardView", "Card");
            AddSystemInstanceItem(dbContext, "DefaultDataCatalogueView", "Card");
            AddSystemInstanceItem(dbContext, "HelpdeskMode", "Enable");
            AddSystemInstanceItem(dbContext, "DefaultDiscussion", "true");
            AddSystemInstanceItem(dbContext, "DefaultSharing", "true");
            AddSystemInstanceItem(dbContext, "DefaultGlobalSearch", "Show");
            AddSystemInstanceItem(dbContext, "LandingLayoutOption", "Last Opened Layout");

            // Seed Mail Server as SMTP
            MailServerFactory.Persist(dbContext, new SmtpMailServer(), true).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Refreshes stored mail templates from the defaults on every run. A template type not yet
        /// in the database is inserted. An existing one not marked Customised gets the current
        /// body, subject, name, description and tokens.
        /// </summary>
        private void SeedTemplates(BiPortalDbContext dbContext)
        {
            var defaultTemplates = Templates.GetDefaultTemplates();

            //Always update existing templates with latest tokens.
            foreach (var template in defaultTemplates)
            {
                //Read template as Html Text - N.B. In the case of templates with placeholder token containing params use a small dummy parameter length that can be accomodated e.g. "{0}" is one character
                template.Body = Templates.ReadTemplateBodyFromFile(template);
                
                //Check if exists
                 var existingTemplate = dbContext.MailTemplates.SingleOrDefault(x => x.Type == template.Type);

                //Add if doesnt exist
                if (existingTemplate == null)
                {
                    // Rows added here are not returned by the SingleOrDefault query above until
                    // SaveChanges, which runs once after the loop. That query also throws if the
                    // database already holds more than one template of the same Type.
                    dbContext.MailTemplates.Add(template);
                }
                else
                {
                    //Dont update the saved template if it has been customised.
                    if (existingTemplate.Customised) continue;
                    
                    //Update Details
                    existingTemplate.Body = template.Body;
                    existingTemplate.Subject = template.Subject;
                    existingTemplate.Name = template.Name;
                    existingTemplate.Description = template.Description;
                    existingTemplate.Tokens = template.Tokens;
                }
            }

            // One save commits all inserts and updates from the loop together.
            dbContext.SaveChanges();
        }

        /// <summary>
        /// Adds a SystemInstance row for name only when no row with that name exists, and an
        /// existing row keeps its value. Each insert is saved at once, so the FirstOrDefault check
        /// sees it on the next call. For example, two calls for "KeepUsageLog" leave a single row
        /// holding the first value.
        /// </summary>
        private void AddSystemInstanceItem(BiPortalDbContext ctx, string name, string value)
        {
            var sysItems = ctx.SystemInstance.FirstOrDefault(x => x.Name == name);
            if (sysItems == null)
            {
                sysItems = new SystemInstance { Name = name, Value = value };
                ctx.SystemInstance.Add(sysItems);
                ctx.SaveChanges();
            }
        }

        private void SeedSourceSystems(BiPortalDbContext dbContext)
        {
            // AddOrUpdate matches on Name. If a source system named "Internal" exists, its
            // properties are overwritten with these values on every run; otherwise it is inserted.
            // No SaveChanges is called here, so the change is written by the next SaveChanges on
            // this context.
            dbContext.SourceSystems.AddOrUpdate(x => new { x.Name },
                new SourceSystem
                {
                    ConType = ConnectorTypes.Internal,
                    Name = "Internal",
                    Configuration = "{}", //Empty Json object
                    Enabled = true,
                    IsBuiltIn = true,
                    SyncStatusType = SyncStatus.Idle,
                    Message = string.Empty
                }
            );
        }

        /// <summary>
        /// Merges the default BI asset types into BIAssetTypes, matching on the Type and SubType
        /// pair. Missing pairs are inserted. Matched rows always get the default Action, but
        /// EmbedAssets, AssetEmbedCode and ShowLink are copied only while the stored AssetEmbedCode
        /// is null.
        /// </summary>
        private void SeedBIAssetTypes(BiPortalDbContext dbContext)
        {
            // On control nodes nothing is inserted or updated here.
            if (NodeConfiguration.IsControl)
            {
                return;
            }

            var assetTypes = BiAssetTypeDefaults.Get();

            // WithDefaultSourceSystem is applied to the defaults before the merge. The lookup
            // below still compares only Type and SubType.
            foreach (var dt in assetTypes.WithDefaultSourceSystem())
            {
                // The lookup queries the database, so a row added earlier in this loop is not
                // found until the save after the loop.
                var dbType = dbContext.BIAssetTypes.FirstOrDefault(x => x.Type == dt.Type && x.SubType == dt.SubType);
                if (dbType == null)
                    dbContext.BIAssetTypes.Add(dt);
                else
                {
                    //Update but do not clobber the aggregation setting
                    dbType.Action = dt.Action;
                    // Example: a stored row with a null AssetEmbedCode and ShowLink false takes
                    // the default's three values. A row that already has a non-null AssetEmbedCode
                    // keeps its stored EmbedAssets, AssetEmbedCode and ShowLink, although its
                    // Action is still replaced.
                    if (dbType.AssetEmbedCode == null)
                    {
                        dbType.EmbedAssets = dt.EmbedAssets;
                        dbType.AssetEmbedCode = dt.AssetEmbedCode;
                        dbType.ShowLink = dt.ShowLink;
                    }
                }
            }

            // A single save commits every insert and update from the loop.
            dbContext.SaveChanges();
        }

        /// <summary>
        /// Runs the same merge as SeedBIAssetTypes, but for the entity type defaults. These are
        /// stored in the same BIAssetTypes set and matched on Type and SubType. Unlike there, no
        /// WithDefaultSourceSystem step is applied to the list. It is skipped on control nodes.
        /// </summary>
        private void SeedEntityTypes(BiPortalDbContext dbContext)
        {
            if (NodeConfiguration.IsControl)
            {
                return;
            }
            
            var entityTypes = EntityTypeDefaults.Get();
            foreach (var dt in entityTypes)
            {
                // As above, the lookup hits the database, so it also matches rows that
                // SeedBIAssetTypes saved just before this method.
                var dbType = dbContext.BIAssetTypes.FirstOrDefault(x => x.Type == dt.Type && x.SubType == dt.SubType);
                if (dbType == null)
                    dbContext.BIAssetTypes.Add(dt);
                else
                {
                    //Update but do not clobber the aggregation setting
                    dbType.Action = dt.Action;
                    // The same rule as for asset types applies: a stored AssetEmbedCode keeps its
                    // embed settings and ShowLink, and only Action is refreshed.
                    if (dbType.AssetEmbedCode == null)
                    {
                        dbType.EmbedAssets = dt.EmbedAssets;
                        dbType.AssetEmbedCode = dt.AssetEmbedCode;
                        dbType.ShowLink = dt.ShowLink;
                    }
                }
            }
            // One save for the whole loop.
            dbContext.SaveChanges();
        }

        /// <summary>
        /// Loads the demo custom attributes and entities, controlled by the SystemInstance row
        /// named SeedDataCatalogueDemo. It is skipped on control nodes.
        /// </summary>
        private void SeedEntitySampleData(BiPortalDbContext dbContext)
        {
            if (NodeConfiguration.IsControl)
            {
                return;
            }
            
            // This block will add Test Sample Data for Metadata CMS Section
            var dataCatalogueSeedTask = dbContext.SystemInstance
                .FirstOrDefault(x => x.Name == "SeedDataCatalogueDemo");
            // Runs when that row is missing or its value parses as true. On a fresh database the
            // row is absent, so the samples load and a row with "False" is added. On the next run
            // bool.Parse returns false and nothing happens. Setting the value back to "True" loads
            // the samples once more. A value other than true or false (case-insensitive) makes
            // bool.Parse throw.
            if (dataCatalogueSeedTask == null || bool.Parse(dataCatalogueSeedTask.Value))
            {
                SampleCustomAttributes.Setup(dbContext);
                SampleEntities.Setup(dbContext);
                if (dataCatalogueSeedTask == null)
                {
                    // Stored as bool.FalseString so the next run's bool.Parse reads it back as
                    // false.
                    dataCatalogueSeedTask = new SystemInstance { Name = "SeedDataCatalogueDemo", Value = bool.FalseString };
                    dbContext.SystemInstance.Add(dataCatalogueSeedTask);
                }
                else
                {
                    dataCatalogueSeedTask.Value = bool.FalseString;
                }
                // The flag is saved only after both Setup calls return without throwing, so a
                // failed setup is tried again on the next run.
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Seeds the four default term sets and their terms, only on a fresh non-control database.
        /// </summary>
        private void SeedDefaultTerms(BiPortalDbContext dbContext)
        {
            // Avoid reseeding Settings.
            if (!(NodeConfiguration.IsControl == false && dbContext.TermSets.Count() <= 0)
                  || dbContext.Terms.Count() > 0) return;

            // Reaching this line needs a non-control node with no TermSets rows and no Terms rows.
            // For example, a database with term sets but no terms returns early, and so does one
            // with no term sets but a leftover term, so partial data is never topped up. The calls
            // below run in this order because each terms method finds its term set by display
            // name, and the second-level terms look up their first-level parents.
            SeedTermSets(dbContext);
            SeedFirstLevelTermsForBusinessArea(dbContext);
            // The parents' ParentId values are read back from the database with Single, so the
            // first-level terms must already be saved.
            SeedSecondLevelTermsForBusinessArea(dbContext);
            SeedTermsForSubjectArea(dbContext);
            SeedTermsForRequestType(dbContext);
            SeedTermsForDiscussionType(dbContext);
        }

        /// <summary>
        /// Upserts the four term sets keyed on DisplayName and saves them, so that the terms
        /// methods can read their Ids. It does nothing on control nodes.
        /// </summary>
        private void SeedTermSets(BiPortalDbContext dbContext)
        {
            if (NodeConfiguration.IsControl)
            {
                return;
            }
            
            // Order runs 0 to 3 across Business Area, Subject Area, Request Type and Discussion
            // Type. Only Business Area sets IsNavigation and IsGlossary, only Subject Area is a
            // slicer and has IsSystem false, and only Discussion Type is marked IsCommentary.
            dbContext.TermSets.AddOrUpdate(x => x.DisplayName,
                new TermSet
                {
                    SourceSystemId = 1,
                    DisplayName = "Business Area",
                    IsNavigation = true,
                    IsSystem = true,
                    IsSlicer = false,
                    Order = 0,
                    AllowMultipleValues = true,
                    IsBiAsset = true,
                    IsHelpdesk = true,
                    IsCommentary = false,
                    IsRequired =  true,
                    IsGlossary = true
                },
                new TermSet
                {
                    SourceSystemId = 1,
                    DisplayName = "Subject Area",
                    IsNavigation = false,
                    IsSystem = false,
                    IsSlicer = true,
                    Order = 1,
                    AllowMultipleValues = true,
                    IsBiAsset = true,
                    IsHelpdesk = true,
                    IsCommentary = false,
                    IsRequired =  true
                },
                new TermSet
                {
                    SourceSystemId = 1,
                    DisplayName = "Request Type",
                    IsNavigation = false,
                    IsSystem = true,
                    IsSlicer = false,
                    Order = 2,
                    AllowMultipleValues = false,
                    IsBiAsset = false,
                    IsHelpdesk = true,
                    IsCommentary = false,
                    IsRequired = true
                },
                new TermSet
                {
                    SourceSystemId = 1,
                    DisplayName = "Discussion Type",
                    IsNavigation = false,
                    IsSystem = true,
                    IsSlicer = false,
                    Order = 3,
                    AllowMultipleValues = false,
                    IsBiAsset = false,
                    IsHelpdesk = false,
                    IsCommentary = true,
                    IsRequired = true
                }
            );
            
            // Committed here so that the FirstOrDefault lookups in the terms methods can find the
            // sets and their generated Ids.
            dbContext.SaveChanges();
        }

        /// <summary>
        /// Adds the ten top-level Business Area terms, with Order 0 to 9 and no parent. It returns
        /// without changes when the Business Area set is missing.
        /// </summary>
        private void SeedFirstLevelTermsForBusinessArea(BiPortalDbContext dbContext)
        {
            var businessArea = dbContext.TermSets.FirstOrDefault(t => t.DisplayName == "Business Area");
            
            if(businessArea == null) return;

            // The match key is DisplayName alone, across all terms whatever their TermSetId. An
            // existing term with the same name in any set would be updated and given this set's Id
            // instead of a second row being inserted.
            dbContext.Terms.AddOrUpdate(x => x.DisplayName,
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Finance",
                    TermSetId = businessArea.Id,
                    Order = 0
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "HR & Payroll",
                    TermSetId = businessArea.Id,
                    Order = 1
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Inventory",
                    TermSetId = businessArea.Id,
                    Order = 2
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Manufacturing",
                    TermSetId = businessArea.Id,
                    Order = 3
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Marketing",
                    TermSetId = businessArea.Id,
                    Order = 4
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Operations",
                    TermSetId = businessArea.Id,
                    Order = 5
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Project Delivery",
                    TermSetId = businessArea.Id,
                    Order = 6
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Purchasing",
                    TermSetId = businessArea.Id,
                    Order = 7
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Risk",
                    TermSetId = businessArea.Id,
                    Order = 8
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Sales",
                    TermSetId = businessArea.Id,
                    Order = 9
                }
            );
                
            // Save Changes
            dbContext.SaveChanges();
        }
        /// <summary>
        /// Adds the child terms under each Business Area parent. Each ParentId is fetched with
        /// Single on the parent's DisplayName while the arguments are built: one query per term,
        /// all run before AddOrUpdate. Single throws if the parent is missing or its name appears
        /// more than once, which is why SeedFirstLevelTermsForBusinessArea must save first.
        /// </summary>
        private void SeedSecondLevelTermsForBusinessArea(BiPortalDbContext dbContext)
        {
            var businessArea = dbContext.TermSets.FirstOrDefault(t => t.DisplayName == "Business Area");
            
            if(businessArea == null) return;

            // These terms are matched on DisplayName, as at the first level. The regions only
            // group the entries by parent and do not change what is passed.
            dbContext.Terms.AddOrUpdate(x => x.DisplayName,
                #region Finance
                
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Accounting Operations",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Finance").Id,
                    Order = 0
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Accounts",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Finance").Id,
                    Order = 1
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Financial Statement",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Finance").Id,
                    Order = 2
                },
                
                #endregion
                
                #region HR & Payroll
                
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Employees",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "HR & Payroll").Id,
                    Order = 1
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Occupational Health and Safety",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "HR & Payroll").Id,
                    Order = 1
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Recruitment",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "HR & Payroll").Id,
                    Order = 1
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Training and Education",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "HR & Payroll").Id,
                    Order = 1
                },
                
                #endregion
                
                #region Inventory
                
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Bill of Materials",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Inventory").Id,
                    Order = 1
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Equipment",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Inventory").Id,
                    Order = 1
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Items",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Inventory").Id,
                    Order = 1
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Outlets",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Inventory").Id,
                    Order = 1
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Warehouses",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Inventory").Id,
                    Order = 1
                },
                
                #endregion
                
                #region Manufacturing
                
                new Term
                {
                    SourceSystemId = 1,
                    Id = 24,
                    DisplayName = "Jobs",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Manufacturing").Id,
                    Order = 1
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Orders",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Manufacturing").Id,
                    Order = 1
                },
                
                #endregion
                
                #region Marketing
                
                new Term
                {
                    SourceSystemId = 1,
                    Id = 26,
                    DisplayName = "Campaigns",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Marketing").Id,
                    Order = 1
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Competitive Intelligence",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Marketing").Id,
                    Order = 1
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Events",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Marketing").Id,
                    Order = 1
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Leads",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Marketing").Id,
                    Order = 1
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Market",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Marketing").Id,
                    Order = 1
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Products",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Marketing").Id,
                    Order = 1
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Services",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Marketing").Id,
                    Order = 1
                },
                
                #endregion
                
                #region Operations
                
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Contracts",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Operations").Id,
                    Order = 1
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Service Level Delivery",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Operations").Id,
                    Order = 1
                },
                
                #endregion
                
                #region Project Delivery
                
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Billing",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Project Delivery").Id,
                    Order = 1
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Projects",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Project Delivery").Id,
                    Order = 1
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Timesheet",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Project Delivery").Id,
                    Order = 1
                },
                
                #endregion
                
                #region Purchasing
                
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Purchase Orders",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Purchasing").Id,
                    Order = 1
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Vendors",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Purchasing").Id,
                    Order = 1
                },
                
                #endregion
                
                #region Risk
                
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Compliance",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Risk").Id,
                    Order = 1
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Financial Risk",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Risk").Id,
                    Order = 1
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Operational Risk",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Risk").Id,
                    Order = 1
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Security",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Risk").Id,
                    Order = 1
                },
                
                #endregion
                
                #region Sales
                
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Channels and Distribution",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Sales").Id,
                    Order = 1
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Customers",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Sales").Id,
                    Order = 1
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Pipeline",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Sales").Id,
                    Order = 1
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Prospects",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Sales").Id,
                    Order = 1
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Transactions",
                    TermSetId = businessArea.Id,
                    ParentId = dbContext.Terms.Single(t => t.DisplayName == "Sales").Id,
                    Order = 1
                }
                
                #endregion
            );

            // Save Changes
            dbContext.SaveChanges();
        }

        /// <summary>
        /// Adds the ten flat Subject Area terms, with Order 0 to 9 and no parent, and is skipped
        /// when that set is missing. It has no control-node check of its own; its only call, from
        /// SeedDefaultTerms, comes after that method's check.
        /// </summary>
        private void SeedTermsForSubjectArea(BiPortalDbContext dbContext)
        {
            var subjectArea = dbContext.TermSets.FirstOrDefault(t => t.DisplayName == "Subject Area");
            
            if(subjectArea == null) return;

            dbContext.Terms.AddOrUpdate(x => x.DisplayName,
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Aged Debtors",
                    TermSetId = subjectArea.Id,
                    Order = 0
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Budgets and Forecasts",
                    TermSetId = subjectArea.Id,
                    Order = 1
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Commissions and Bonuses",
                    TermSetId = subjectArea.Id,
                    Order = 2
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Customer Account Management",
                    TermSetId = subjectArea.Id,
                    Order = 3
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Customer Acquisition",
                    TermSetId = subjectArea.Id,
                    Order = 4
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Customer Profitability",
                    TermSetId = subjectArea.Id,
                    Order = 5
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Customer Retention",
                    TermSetId = subjectArea.Id,
                    Order = 6
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Customer Segmentation",
                    TermSetId = subjectArea.Id,
                    Order = 7
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Customer Service",
                    TermSetId = subjectArea.Id,
                    Order = 8
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Leave",
                    TermSetId = subjectArea.Id,
                    Order = 9
                }
            );

            // Saves the Subject Area terms.
            dbContext.SaveChanges();
        }

        /// <summary>
        /// Adds the five Request Type terms with Order 0 to 4, and is skipped when the set is
        /// missing. Like the Subject Area method, it depends on SeedDefaultTerms for the
        /// control-node check.
        /// </summary>
        private void SeedTermsForRequestType(BiPortalDbContext dbContext)
        {
            var requestType = dbContext.TermSets.FirstOrDefault(t => t.DisplayName == "Request Type");
            
            if(requestType == null) return;

            dbContext.Terms.AddOrUpdate(x => x.DisplayName,
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Data Quality Issue",
                    TermSetId = requestType.Id,
                    Order = 0
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "General Assistance",
                    TermSetId = requestType.Id,
                    Order = 1
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "New Report",
                    TermSetId = requestType.Id,
                    Order = 2
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Report Enhancement",
                    TermSetId = requestType.Id,
                    Order = 3
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "User Access",
                    TermSetId = requestType.Id,
                    Order = 4
                }
            );

            // Saves the Request Type terms.
            dbContext.SaveChanges();
        }

        /// <summary>
        /// Adds the four Discussion Type terms with Order 0 to 3, on non-control nodes, when the
        /// set exists.
        /// </summary>
        private void SeedTermsForDiscussionType(BiPortalDbContext dbContext)
        {
            if (NodeConfiguration.IsControl)
            {
                return;
            }
            
            var discussionType = dbContext.TermSets.FirstOrDefault(t => t.DisplayName == "Discussion Type");
            
            if(discussionType == null) return;

            dbContext.Terms.AddOrUpdate(x => x.DisplayName,
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Report Commentary",
                    TermSetId = discussionType.Id,
                    Order = 0
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Performance Review",
                    TermSetId = discussionType.Id,
                    Order = 1
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Usage Guide",
                    TermSetId = discussionType.Id,
                    Order = 2
                },
                new Term
                {
                    SourceSystemId = 1,
                    DisplayName = "Test Feedback",
                    TermSetId = discussionType.Id,
                    Order = 3
                }
            );

            // Saves the Discussion Type terms.
            dbContext.SaveChanges();
        }

        /// <summary>
        /// Upserts the seven application roles on every run, keyed on DisplayName, so a role found
        /// by name has these values written back, including its RoleScope. The scopes are split
        /// into one Admin role, four BiCatalogue roles and two DataCatalogue roles.
        /// </summary>
        private void SeedAppRoles(BiPortalDbContext dbContext)
        {
            dbContext.AppRoles.AddOrUpdate(x => x.DisplayName,
                new AppRole { Id = 1, DisplayName = "Administrator", RoleScope = RoleScopes.Admin},
                new AppRole { Id = 2, DisplayName = "Publisher", RoleScope = RoleScopes.BiCatalogue },
                new AppRole { Id = 3, DisplayName = "Helpdesk Operator", RoleScope = RoleScopes.BiCatalogue },
                new AppRole { Id = 4, DisplayName = "Consumer", RoleScope = RoleScopes.BiCatalogue},
                new AppRole { Id = 5, DisplayName = "Glossary Steward", RoleScope = RoleScopes.DataCatalogue},
                new AppRole { Id = 6, DisplayName = "Glossary Reader", RoleScope = RoleScopes.DataCatalogue},
                new AppRole { Id = 7, DisplayName = "Tag Manager", RoleScope = RoleScopes.BiCatalogue}
            );
            
            
            // Commits the roles, along with the Internal source system that SeedSourceSystems
            // leaves pending when this is the next save.
            dbContext.SaveChanges();
        }

        /// <summary>
        /// Adds three tile images once, only on non-control nodes and only while the Files table is
        /// completely empty.
        /// </summary>
        private void SeedImages(BiPortalDbContext dbContext)
        {
            // Control Nodes will not need to seed images.
            if (NodeConfiguration.IsControl || dbContext.Files.Any()) return;

            // Each AddOrUpdate matches on Filename. The Any() check above counts every stored
            // file, so this must run before SeedBrandingData. On a fresh database Files is still
            // empty here, but once the branding logo is stored this step would be skipped.
            dbContext.Files.AddOrUpdate(x => x.Filename,
                new StoredFile { SourceSystemId = 1, Filename = "do.png", Data = FileTools.ReadBytesForFile("~/Content/img/SeededTiles/do.png"), FileType = StoredFileType.TileImages, MimeType = "image/png" }
            );
            dbContext.Files.AddOrUpdate(x => x.Filename,
                new StoredFile { SourceSystemId = 1, Filename = "help.png", Data = FileTools.ReadBytesForFile("~/Content/img/SeededTiles/help.png"), FileType = StoredFileType.TileImages, MimeType = "image/png" }
            );
            dbContext.Files.AddOrUpdate(x => x.Filename,
                new StoredFile { SourceSystemId = 1, Filename = "welcome.png", Data = FileTools.ReadBytesForFile("~/Content/img/SeededTiles/welcome.png"), FileType = StoredFileType.TileImages, MimeType = "image/png" }
            );
            // Saves the three image rows in one call.
            dbContext.SaveChanges();
        }

        /// <summary>
        /// Applies the pre-seed version upgrades in the listed order. Each is skipped when
        /// AlreadyApplied says so for the current SeedVersion, and each one applied advances
        /// SeedVersion before the next check. The order of this list therefore decides which
        /// version the later entries are compared with.
        /// </summary>
        private void PreSeedVersionSpecificUpdates(BiPortalDbContext dbContext)
        {
            RunVersionUpgrade(dbContext, new Version402());
            RunVersionUpgrade(dbContext, new Version41());
            RunVersionUpgrade(dbContext, new Version42());
            RunVersionUpgrade(dbContext, new Version43());
            RunVersionUpgrade(dbContext, new Version44());
            RunVersionUpgrade(dbContext, new Version444());
            RunVersionUpgrade(dbContext, new Version446());
            RunVersionUpgrade(dbContext, new Version4411());
            RunVersionUpgrade(dbContext, new Version4414());
            RunVersionUpgrade(dbContext, new Version4417());
            RunVersionUpgrade(dbContext, new Version45());
        }
        
        /// <summary>
        /// Runs the post-seed upgrades after SeedUpdates, with the same gating as the pre-seed
        /// list. SeedVersion carries over from wherever the pre-seed list left it.
        /// </summary>
        private void PostSeedVersionSpecificUpdates(BiPortalDbContext dbContext)
        {
            RunVersionUpgrade(dbContext, new Version47());
            RunVersionUpgrade(dbContext, new Version48());
            RunVersionUpgrade(dbContext, new Version49());
            RunVersionUpgrade(dbContext, new Version2021611());
            RunVersionUpgrade(dbContext, new Version202110141());
        }

        /// <summary>
        /// Runs each seed update at most once per database, in the listed order. RunSeedUpdate
        /// records the StoryId of each update it completes, so entries added to the end run once on
        /// existing databases and the rest are skipped.
        /// </summary>
        private void SeedUpdates(BiPortalDbContext dbContext)
        {
            RunSeedUpdate(dbContext, new PIEB18());
            RunSeedUpdate(dbContext, new PIEBP31());
            RunSeedUpdate(dbContext, new PIEBP8());
            RunSeedUpdate(dbContext, new PIEBP29());
            RunSeedUpdate(dbContext, new PIEBP28());
            RunSeedUpdate(dbContext, new PIEBP224());
            RunSeedUpdate(dbContext, new PIEPB289());
            RunSeedUpdate(dbContext, new PIEBP257());
            RunSeedUpdate(dbContext, new PIEBP257A());
            RunSeedUpdate(dbContext, new PIEPB132());
            RunSeedUpdate(dbContext, new PIEPB200());
            RunSeedUpdate(dbContext, new PIEPB335());
            RunSeedUpdate(dbContext, new PIEPB382());
            RunSeedUpdate(dbContext, new PIEPB335A());
            RunSeedUpdate(dbContext, new PIEBP351());
            RunSeedUpdate(dbContext, new PIEBP390());
            RunSeedUpdate(dbContext, new PIEPB423());
            RunSeedUpdate(dbContext, new PIEPB422());
            RunSeedUpdate(dbContext, new PIEPB74());
            RunSeedUpdate(dbContext, new PIEBP443());
            RunSeedUpdate(dbContext, new PIEBP490());
            RunSeedUpdate(dbContext, new PIEPB381());
            RunSeedUpdate(dbContext, new PIEBP547());
            RunSeedUpdate(dbContext, new PIEPB203());
            RunSeedUpdate(dbContext, new PIEPB500());
            RunSeedUpdate(dbContext, new PIEPB630());
            RunSeedUpdate(dbContext, new PIEPB636());
            RunSeedUpdate(dbContext, new PIEBP681());
            RunSeedUpdate(dbContext, new PIEBP681A());
            RunSeedUpdate(dbContext, new PIEBP660());
            RunSeedUpdate(dbContext, new PIEBP694());
            RunSeedUpdate(dbContext, new PIEBP410());
            RunSeedUpdate(dbContext, new PIEBP792());
            RunSeedUpdate(dbContext, new PIEBP681B());
            RunSeedUpdate(dbContext, new PIEBP681C());
            RunSeedUpdate(dbContext, new PIEBP517());
            
            RunSeedUpdate(dbContext, new LP815());
            RunSeedUpdate(dbContext, new LP174());
            RunSeedUpdate(dbContext, new LP930());
            RunSeedUpdate(dbContext, new LP861());
            RunSeedUpdate(dbContext, new LP863());
            RunSeedUpdate(dbContext, new LP901());
            RunSeedUpdate(dbContext, new LP892());
            RunSeedUpdate(dbContext, new LP893());
            RunSeedUpdate(dbContext, new LP861B());
            RunSeedUpdate(dbContext, new LP1066());
            RunSeedUpdate(dbContext, new LP1077());
            RunSeedUpdate(dbContext, new LP1077A());
            RunSeedUpdate(dbContext, new LP1077B());
            
            RunSeedUpdate(dbContext, new LOOMEPUB10());
            RunSeedUpdate(dbContext, new LOOMEPUB10A());
            RunSeedUpdate(dbContext, new LANDETO193());
            RunSeedUpdate(dbContext, new LANDETO147());
            RunSeedUpdate(dbContext, new LANDETO264());
            RunSeedUpdate(dbContext, new LANDETO692());
            RunSeedUpdate(dbContext, new LANDETO1268());
            RunSeedUpdate(dbContext, new LANDETO2887());
        }

        /// <summary>
        /// Skips the update when a SeedUpdates row already holds its StoryId. Otherwise it runs the
        /// update, then records the StoryId and saves, so an update that throws leaves no record
        /// and is tried again on the next Seed. If two updates share a StoryId, only the first one
        /// runs.
        /// </summary>
        private void RunSeedUpdate(BiPortalDbContext ctx, ISeedUpdate seedUpdate)
        {
            if (ctx.SeedUpdates.Any(x => x.StoryId == seedUpdate.StoryId)) return;

            seedUpdate.Run(ctx);

            // The record is saved together with any changes the update left pending on the
            // context.
            ctx.SeedUpdates.Add(new SeedUpdate { StoryId = seedUpdate.StoryId });
            ctx.SaveChanges();
        }

        /// <summary>
        /// Runs one version upgrade unless it reports itself already applied for SeedVersion, then
        /// stores the upgrade's Version as the new SeedVersion.
        /// </summary>
        private void RunVersionUpgrade(BiPortalDbContext ctx, IVersionUpgrade versionUpgrade)
        {
            if (versionUpgrade.AlreadyApplied(SeedVersion)) return;

            versionUpgrade.Migrate(ctx);

            // The version is recorded only after Migrate returns. If Migrate throws, the stored
            // version is unchanged and the upgrade is tried again on the next run.
            UpdateSeedVersion(ctx, versionUpgrade.Version);
        }

        /// <summary>
        /// Loads SeedVersion from the SystemInstance row named "SeedVersion".
        /// </summary>
        private void GetSeedVersion(BiPortalDbContext dbContext)
        {
            var si = dbContext.SystemInstance
                .FirstOrDefault(x => x.Name == "SeedVersion");

            // System.Version reads "4.02" as major 4, minor 2, which is 4.2 and compares above
            // 4.1. The two stored strings "4.01" and "4.02" are therefore mapped to 4.0.1 and
            // 4.0.2. Any other value goes straight to the Version constructor, which throws if the
            // string is not a valid version.
            if (si != null)
            {
                //Fix for deprecated '4.02 vs '4.0.2'
                if (si.Value == "4.01")
                    SeedVersion = new Version("4.0.1");
                else if (si.Value == "4.02")
                    SeedVersion = new Version("4.0.2");
                else
                    SeedVersion = new Version(si.Value);
            }
            else
            {
                // A database with no SeedVersion row starts at 1.0, and each upgrade is then asked
                // whether it applies to that version.
                SeedVersion = new Version("1.0");
            }
        }

        /// <summary>
        /// Advances the in-memory SeedVersion and writes it to the SystemInstance row named
        /// "SeedVersion", creating the row on first use. It then flags every user config to show
        /// the version announcement.
        /// </summary>
        private void UpdateSeedVersion(BiPortalDbContext dbContext, Version seedVersion)
        {
            SeedVersion = seedVersion;

            var si = dbContext.SystemInstance
                .FirstOrDefault(x => x.Name == "SeedVersion");

            if (si == null)
            {
                // Version.ToString writes only the components that were set, so a version of 4.0.2
                // is stored as "4.0.2", which GetSeedVersion reads back unchanged.
                si = new SystemInstance { Name = "SeedVersion", Value = SeedVersion.ToString() };
                dbContext.SystemInstance.Add(si);
            }
            else
            {
                // Changing the tracked row is enough here; the save below writes the new value.
                si.Value = SeedVersion.ToString();
            }

            // The version is committed before the user configs are touched, so it stays saved even
            // if the second save fails.
            dbContext.SaveChanges();

            // Loads all user configs into memory and sets ShowVersionAnnouncement on each. This
            // happens once per applied upgrade, so several upgrades in one run repeat the load and
            // save.
            var userConfigs = dbContext.UserConfigs.ToList();
            userConfigs.ForEach(x => x.ShowVersionAnnouncement = true);
            dbContext.SaveChanges();
        }
    }
}
