/*
 * Seeds a demo data catalogue into the database through the context passed to Setup, the only
 * public entry point. It first creates or updates a glossary term set holding one term and a
 * Term-associated entity that points at that term by its database id. It then adds a batch of
 * Api-associated entities, each typed by a BI asset type looked up by its Type and SubType pair,
 * some with one custom attribute. Finally it links those entities into directed source-to-target
 * chains. The steps must run in this order, because each one finds rows that the step before it
 * saved, by display name or by entity name and association type. Every lookup uses First, so
 * missing reference rows or misspelled names stop the run with an InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity.Migrations;
using BiPortal.Models;
using BiPortal.Models.Entities;
using System.Data.Entity;
using BiPortal.Classes.Search;

namespace BiPortal.Classes.DataGlossary
{
    /// <summary>
    /// Holds no state of its own; every method is static and works only through the
    /// BiPortalDbContext handed down from Setup.
    /// </summary>
    public class SampleEntities
    {

        /// <summary>
        /// Runs the whole seed once. The guard below skips everything, relationship creation
        /// included, as soon as any entity with the Api association exists. If a run stopped before
        /// any Api entity was saved, a rerun goes through again, and the AddOrUpdate keys used
        /// later turn the term set, term entity and entities into updates rather than duplicates.
        /// </summary>
        public static void Setup(BiPortalDbContext ctx)
        {
            // Exit if already set up

            if (ctx.Entity.Any(x => (int?)x.AssociationType == (int)EntityAssociationType.Api))
                 return;

            // Set up glossary first
            var termSet = GetTermSet(ctx);

            // The term is found in memory on the already loaded Terms collection. "Sales
            // Performance" is the name GetTermSet gives its only term, so First finds it there.
            CreateGlossaryTerm(ctx,
                              termSet.Terms.First(x => x.DisplayName == "Sales Performance"));

            // Must run after CreateGlossaryTerm so that both the term entity and the Api entities
            // exist before any relationship lookups.
            CreateEntities(ctx);

            // Relies on every entity created above being saved, because each link looks up both of
            // its ends in the database by name and association type.
            CreateRelationships(ctx);

        }

        /// <summary>
        /// Creates or updates the glossary term set, matched on DisplayName, saves it, and then
        /// reads it back with its terms. The term set is flagged only as a glossary; every other
        /// flag is false. The Order of 99 is stored as given.
        /// </summary>
        private static TermSet GetTermSet(BiPortalDbContext ctx)
        {
           
            // Create term set
            ctx.TermSets.AddOrUpdate(x => x.DisplayName, 
                                     new TermSet
                                     {
                                         SourceSystemId = 1,
                                         DisplayName = "Data Catalogue Demo",
                                         IsNavigation = false,
                                         IsSystem = false,
                                         IsSlicer = false,
                                         Order = 99,
                                         AllowMultipleValues = false,
                                         IsBiAsset = false,
                                         IsHelpdesk = false,
                                         IsCommentary = false,
                                         IsRequired = false,
                                         IsGlossary = true,
                                         Terms = new List<Term>()
                                         {
                                             // term 
                                             new Term
                                             {
                                                 
                                                 // The DisplayName of this term is the key used twice
                                                 // later: Setup picks the term out of the set by it,
                                                 // and CreateRelationship matches it as a
                                                 // Term-associated target.
                                                 SourceSystemId = 1,
                                                 DisplayName = "Sales Performance",
                                                 Order = 1
                                             }
                                         }
                                     });
            // Saving here makes the database assign the term its Id, which CreateGlossaryTerm
            // turns into the AssociatedObjectId string of the term entity.
            ctx.SaveChanges();

            // Re-queries rather than returning the object given to AddOrUpdate. Include loads
            // Terms in the same query, so the caller can search termSet.Terms directly. First
            // throws if no set with this DisplayName exists, which cannot happen right after the
            // save above.
            return ctx.TermSets.Include(x => x.Terms).First(x => x.DisplayName == "Data Catalogue Demo");
        }

        /// <summary>
        /// Creates one entity that stands for the glossary term. It ties the entity to the term
        /// through AssociationType Term and the term's Id written as a string, and gives it a
        /// Description custom attribute. For example, a term saved with Id 7 gives
        /// AssociatedObjectId "7".
        /// </summary>
        private static void CreateGlossaryTerm(BiPortalDbContext ctx, Term term)
        {

            // Requires a BIAssetTypes row whose Type is exactly "Term"; without one, First throws
            // before anything is added.
            var assetType = ctx.BIAssetTypes.First(x => x.Type == "Term");

            // Loads every attribute type once, so the First calls below filter in memory with an
            // ordinal, case-sensitive string comparison on Name.
            var attributeTypes = ctx.CustomAttributeTypes.ToList();

            // The match key is Name plus AssociationType plus EntityTypeId. A rerun with the same
            // three values updates the existing row, while the same name under another association
            // type or asset type becomes a separate entity. This is why CreateRelationship must
            // filter by association type as well as by name.
            ctx.Entity.AddOrUpdate(x => new { x.Name, x.AssociationType, x.EntityTypeId },

                new BiPortal.Models.Entities.Entity()
                {
                    SourceSystemId = 1,

                    Name = term.DisplayName,
                    EntityTypeId = assetType.Id,

                    AssociatedObjectId = term.Id.ToString(),
                    AssociationType = EntityAssociationType.Term,
                    CustomAttributes =
                        new List<CustomAttribute>()
                        {
                            new CustomAttribute()
                            {
                                // The attribute is bound to the "Description" attribute type from
                                // the in-memory list; First throws if that type is absent, and the
                                // whole AddOrUpdate call then never runs.
                                SourceSystemId = 1,
                                CustomAttributeType =
                                    attributeTypes.First(x => x.Name == "Description"),
                                Value = "Measurement of sales activity against the goals outlined in the sales plan. "
                            }
                        }
                });

            // Persists the term entity before CreateEntities and CreateRelationships run; the
            // relationship from "Sales Dashboard" to "Sales Performance" finds this row in the
            // database.
            ctx.SaveChanges();
        }

        /// <summary>
        /// Adds every catalogue entity in one AddOrUpdate call that takes a params array. Each
        /// entity has AssociationType Api, an AssociatedObjectId string and an EntityTypeId
        /// resolved from a Type and SubType pair. Entities without metadata get an empty
        /// CustomAttributes list; the others get exactly one attribute whose value is stored as
        /// plain text.
        /// </summary>
        private static void CreateEntities(BiPortalDbContext ctx)
        {
            // Both lists are materialised before the entity array is built, so all asset type and
            // attribute type lookups run in memory. If any Type and SubType pair is missing, First
            // throws while the arguments are being evaluated, before AddOrUpdate adds anything to
            // the context.
            var biAssetTypes = ctx.BIAssetTypes.ToList();
            var attributeTypes = ctx.CustomAttributeTypes.ToList();

            // Uses the same composite key as the term entity. For example, a second run that
            // reaches this point finds "Age" with association Api and the Measure type id already
            // stored, and updates that row instead of inserting a new one.
            ctx.Entity.AddOrUpdate(x => new { x.Name, x.AssociationType, x.EntityTypeId },
                                   new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Field" && x.SubType == "Measure").Id,

                                       Name = "Age",
                                       CustomAttributes =
                                           new List<CustomAttribute>()
                                           {
                                               new CustomAttribute()
                                               {
                                                   // The calculation is stored verbatim as attribute
                                                   // text; nothing in this class parses or evaluates
                                                   // it.
                                                   SourceSystemId = 1,
                                                   CustomAttributeType =
                                                       attributeTypes.First(x => x.Name == "Calculation"),
                                                   Value = "Derived from BirthDate, DAX: Age = INT(YEARFRAC(Customer[Birthdate], TODAY ()))"
                                               }
                                           },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "1"
                                   }, new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Field" && x.SubType == "Calculated Column").Id,

                                       Name = "AgePercentileBanding",
                                       CustomAttributes = new List<CustomAttribute>() { },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "2"
                                   }, new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Field" && x.SubType == "Measure").Id,

                                       Name = "Average Margin %",
                                       CustomAttributes =
                                            new List<CustomAttribute>()
                                           {
                                               new CustomAttribute()
                                               {
                                                   // A worked case of the stored formula: with Total
                                                   // Value 200, Unit Cost 30 and Quantity Sold 5, the
                                                   // cost is 150, the margin is 50, and 50 / 200 * 100
                                                   // gives 25. The text is only displayed metadata and
                                                   // is never computed here.
                                                   SourceSystemId = 1,
                                                   CustomAttributeType =
                                                       attributeTypes.First(x => x.Name == "Calculation"),
                                                   Value = "((Total Value - (Unit Cost * Quantity Sold)) / Total Value) * 100"
                                               }
                                           },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "3"
                                   }, new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Field" && x.SubType == "Dimension Attribute").Id,

                                       Name = "BirthDate",
                                       CustomAttributes = new List<CustomAttribute>() { },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "4"
                                   }, new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Data Source" && x.SubType == "Data Warehouse").Id,

                                       Name = "Corporate Data Warehouse",
                                       CustomAttributes = new List<CustomAttribute>() { },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "5"
                                   }, new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Field" && x.SubType == "Measure").Id,

                                       Name = "Count Customers",
                                       CustomAttributes = new List<CustomAttribute>() {},
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "6"
                                   }, new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Data Source" && x.SubType == "API").Id,

                                       Name = "CRM System",
                                       CustomAttributes =
                                           new List<CustomAttribute>()
                                           {
                                               new CustomAttribute()
                                               {
                                                   // The subject matter expert attribute holds a
                                                   // free-text name; the attribute type must exist
                                                   // under exactly this Name, or First throws.
                                                   SourceSystemId = 1,
                                                   CustomAttributeType =
                                                       attributeTypes.First(x => x.Name == "System Subject Matter Expert"),
                                                   Value = "Jordan Ellis"
                                               }
                                           },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "7"
                                   }, new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Table" && x.SubType == "Source").Id,

                                       Name = "CRM.Customers",
                                       CustomAttributes = new List<CustomAttribute>() { },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "8"
                                   }, new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Field" && x.SubType == "Fact Attribute").Id,

                                       Name = "Customer Address",
                                       CustomAttributes = new List<CustomAttribute>() { },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "9"
                                   }, new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Model" && x.SubType == "Power BI").Id,

                                       Name = "Customer Analytics",
                                       CustomAttributes = new List<CustomAttribute>() { },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "10"
                                   }, new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Field" && x.SubType == "Identifier").Id,

                                       Name = "CustomerFKey",
                                       CustomAttributes = new List<CustomAttribute>() { },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "11"
                                   }, new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Field" && x.SubType == "Identifier").Id,

                                       Name = "CustomerKey",
                                       CustomAttributes = new List<CustomAttribute>() { },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "12"
                                   }, new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Table" && x.SubType == "Dimension").Id,

                                       Name = "Dim.Customer",
                                       CustomAttributes = new List<CustomAttribute>() { },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "13"
                                   },new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Data Source" && x.SubType == "Database").Id,

                                       Name = "ERP System",
                                       CustomAttributes =
                                            new List<CustomAttribute>()
                                           {
                                               new CustomAttribute()
                                               {
                                                   // Uses the same attribute type as the CRM System
                                                   // entry, so both data sources share one "System
                                                   // Subject Matter Expert" type row.
                                                   SourceSystemId = 1,
                                                   CustomAttributeType =
                                                       attributeTypes.First(x => x.Name == "System Subject Matter Expert"),
                                                   Value = "Sam Porter"
                                               }
                                           },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "14"
                                   }, new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Table" && x.SubType == "Source").Id,

                                       Name = "ERP.SalesTransactions",
                                       CustomAttributes = new List<CustomAttribute>() { },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "15"
                                   }, new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Table" && x.SubType == "Fact").Id,

                                       Name = "Fact.Sales",
                                       CustomAttributes = new List<CustomAttribute>() { },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "16"
                                   }, new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Paginated Report" && x.SubType == "Data Set").Id,

                                       Name = "Hourly Sales Data Set",
                                       CustomAttributes = new List<CustomAttribute>() { },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "17"
                                   }, new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Power BI" && x.SubType == "Paginated Report").Id,

                                       Name = "Hourly Sales Report",
                                       CustomAttributes = new List<CustomAttribute>() { },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "18"
                                   },new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Field" && x.SubType == "Calculated Column").Id,

                                       Name = "Margin",
                                       CustomAttributes =
                                            new List<CustomAttribute>()
                                           {
                                               new CustomAttribute()
                                               {
                                                   // Using the same sample numbers as Average Margin %,
                                                   // this formula gives 200 - (30 * 5) = 50, the
                                                   // numerator of that percentage. It too is stored
                                                   // only as text.
                                                   SourceSystemId = 1,
                                                   CustomAttributeType =
                                                       attributeTypes.First(x => x.Name == "Calculation"),
                                                   Value = "(Total Value - (Unit Cost * Quantity Sold))"
                                               }
                                           },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "19"
                                   }, new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Multi-Dimensional Table" && x.SubType == "Dimension").Id,

                                       Name = "MultiDim.Dim.Customer",
                                       CustomAttributes = new List<CustomAttribute>() { },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "20"
                                   }, new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Multi-Dimensional Table" && x.SubType == "Fact").Id,

                                       Name = "MultiDim.Fact.Sales",
                                       CustomAttributes = new List<CustomAttribute>() { },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "21"
                                   }, new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Power BI Model Table" && x.SubType == "Dimension").Id,

                                       Name = "PBIModel.Dim.Customer",
                                       CustomAttributes = new List<CustomAttribute>() { },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "22"
                                   }, new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Power BI Model Table" && x.SubType == "Fact").Id,

                                       Name = "PBIModel.Fact.Sales",
                                       CustomAttributes = new List<CustomAttribute>() { },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "23"
                                   }, new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Power BI Report Table" && x.SubType == "Dimension").Id,

                                       Name = "PBIReport.Dim.Customer",
                                       CustomAttributes = new List<CustomAttribute>() { },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "24"
                                   }, new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Power BI Report Table" && x.SubType == "Fact").Id,

                                       Name = "PBIReport.Fact.Sales",
                                       CustomAttributes = new List<CustomAttribute>() { },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "25"
                                   }, new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Field" && x.SubType == "Fact").Id,

                                       Name = "Quantity Sold",
                                       CustomAttributes = new List<CustomAttribute>() { },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "26"
                                   }, new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Model" && x.SubType == "Tabular").Id,

                                       Name = "Sales Analytics",
                                       CustomAttributes = new List<CustomAttribute>() { },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "27"
                                   }, new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Power BI" && x.SubType == "Report").Id,

                                       Name = "Sales Dashboard",
                                       CustomAttributes =
                                            new List<CustomAttribute>()
                                           {
                                               new CustomAttribute()
                                               {
                                                   // This Description attribute goes on a Power BI
                                                   // Report entity. Sales Dashboard is also the only
                                                   // source that CreateRelationships links to the
                                                   // glossary term entity.
                                                   SourceSystemId = 1,
                                                   CustomAttributeType =
                                                       attributeTypes.First(x => x.Name == "Description"),
                                                   Value = "Key Interactive Dashboard servicing regional managers and their staff to monitor performance against sales targets."
                                               }
                                           },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "28"
                                   }, new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Model" && x.SubType == "Multi-Dimensional").Id,

                                       Name = "Sales Forecasting",
                                       CustomAttributes = new List<CustomAttribute>() { },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "29"
                                   }, new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Table" && x.SubType == "Staging").Id,

                                       Name = "stg.Customer",
                                       CustomAttributes =
                                            new List<CustomAttribute>()
                                           {
                                               new CustomAttribute()
                                               {
                                                   // Staging tables carry descriptive text only;
                                                   // stg.Customer is later linked to Dim.Customer, and
                                                   // stg.Sales to Fact.Sales.
                                                   SourceSystemId = 1,
                                                   CustomAttributeType =
                                                       attributeTypes.First(x => x.Name == "Description"),
                                                   Value = "Applies logic to unify customers into single customer view"
                                               }
                                           },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "30"
                                   }, new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Table" && x.SubType == "Staging").Id,

                                       Name = "stg.Sales",
                                       CustomAttributes =
                                            new List<CustomAttribute>()
                                           {
                                               new CustomAttribute()
                                               {
                                                   SourceSystemId = 1,
                                                   CustomAttributeType =
                                                       attributeTypes.First(x => x.Name == "Description"),
                                                   Value = "Applies logic to clean erroneous sales transactions"
                                               }
                                           },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "31"
                                   },new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Tabular Model Table" && x.SubType == "Dimension").Id,

                                       Name = "Tabular.Dim.Customer",
                                       CustomAttributes = new List<CustomAttribute>() { },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "33"
                                   }, new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Tabular Model Table" && x.SubType == "Fact").Id,

                                       Name = "Tabular.Fact.Sales",
                                       CustomAttributes =
                                            new List<CustomAttribute>()
                                           {
                                               new CustomAttribute()
                                               {
                                                   // Attributes of one type can be reused across
                                                   // entities; this "Description" lookup returns the
                                                   // same type row as the ones above, because it comes
                                                   // from the one list loaded at the start.
                                                   SourceSystemId = 1,
                                                   CustomAttributeType =
                                                       attributeTypes.First(x => x.Name == "Description"),
                                                   Value = "Customer Address at time of sale. This may change by customer across transactions."
                                               }
                                           },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "34"
                                   }, new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Field" && x.SubType == "Fact").Id,

                                       Name = "Total Value",
                                       CustomAttributes = new List<CustomAttribute>() { },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "35"
                                   }, new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Field" && x.SubType == "Fact").Id,

                                       Name = "Unit Cost",
                                       CustomAttributes = new List<CustomAttribute>() { },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "36"
                                   }, new BiPortal.Models.Entities.Entity()
                                   {
                                       SourceSystemId = 1,

                                       EntityTypeId = biAssetTypes.First(x => x.Type == "Field" && x.SubType == "Fact").Id,

                                       Name = "Unit Price",
                                       CustomAttributes = new List<CustomAttribute>() { },
                                       AssociationType = EntityAssociationType.Api,
                                       AssociatedObjectId = "37"
                                   });

            // Saves all entities before the search rebuild below runs, so the new rows exist in
            // the database by the time it starts.
            ctx.SaveChanges();
            // Blocks the synchronous setup until the asynchronous rebuild finishes.
            // GetAwaiter().GetResult() rethrows the task's original exception rather than wrapping
            // it in an AggregateException, so a failure here ends Setup before any relationship is
            // created.
            EntitySearchResultBuilder.BulkUpdateSearchResults().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Each call adds one directed link from the first named entity to the second, looked up by
        /// exact entity name plus association type. So every name here must match a Name set in
        /// CreateEntities or CreateGlossaryTerm character for character. Every call uses Api for
        /// both ends except the one whose target is the glossary term. Some pairs are linked in
        /// both directions, such as Sales Forecasting and the MultiDim tables.
        /// </summary>
        private static void CreateRelationships(BiPortalDbContext ctx)
        {
            // Links run in the order written, and each call saves on its own. If a later name
            // fails to resolve, the links made before it stay in the database.
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "Corporate Data Warehouse", "ERP.SalesTransactions" );

            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "CRM System", "Corporate Data Warehouse" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "CRM System", "Hourly Sales Data Set" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "CRM.Customers", "stg.Sales" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "Customer Analytics", "PBIModel.Dim.Customer" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "Customer Analytics", "PBIModel.Fact.Sales" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "Dim.Customer", "BirthDate" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "Dim.Customer", "Customer Analytics" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "Dim.Customer", "CustomerKey" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "Dim.Customer", "Sales Analytics" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "ERP System", "Corporate Data Warehouse" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "ERP.SalesTransactions", "stg.Sales" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "Fact.Sales", "Customer Address" );

            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "Fact.Sales", "Customer Analytics" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "Fact.Sales", "CustomerFKey" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "Fact.Sales", "Unit Price" );
            // Together with the CRM System to Hourly Sales Data Set link, this forms a three-step
            // chain from the source system to the paginated report.
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "Hourly Sales Data Set", "Hourly Sales Report");

            // These two links, together with the two from Sales Forecasting further down, connect
            // the multidimensional tables and the model in both directions.
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "MultiDim.Dim.Customer", "Sales Forecasting" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "MultiDim.Fact.Sales", "Sales Forecasting" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "PBIReport.Dim.Customer", "AgePercentileBanding" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "PBIReport.Dim.Customer", "Count Customers" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "PBIReport.Fact.Sales", "Average Margin %" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "PBIReport.Fact.Sales", "Customer Address" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "PBIReport.Fact.Sales", "Margin" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "PBIReport.Fact.Sales", "Total Value" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "Sales Analytics", "Sales Dashboard" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "Sales Analytics", "Tabular.Dim.Customer" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "Sales Analytics", "Tabular.Fact.Sales" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "Sales Dashboard", "PBIReport.Dim.Customer" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "Sales Dashboard", "PBIReport.Fact.Sales" );
            // The only call whose target is searched with the Term association. It finds the
            // entity made by CreateGlossaryTerm, not an Api entity, even if one with the same name
            // existed.
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Term, "Sales Dashboard", "Sales Performance" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "Sales Forecasting", "MultiDim.Dim.Customer" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "Sales Forecasting", "MultiDim.Fact.Sales" );
            // Staging tables feed the warehouse tables here, continuing the chains that start at
            // the CRM and ERP sources.
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "stg.Customer", "Dim.Customer" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "stg.Sales", "Fact.Sales" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "Tabular.Dim.Customer", "Age" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "Tabular.Dim.Customer", "AgePercentileBanding" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "Tabular.Dim.Customer", "BirthDate" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "Tabular.Dim.Customer", "Count Customers" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "Tabular.Dim.Customer", "CustomerKey" );
            // The Tabular.Fact.Sales links run from here to the end of the method and attach all
            // fact fields and measures, including both sides of the Margin formula's inputs.
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "Tabular.Fact.Sales", "Average Margin %" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "Tabular.Fact.Sales", "Customer Address" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "Tabular.Fact.Sales", "CustomerFKey" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "Tabular.Fact.Sales", "Margin" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "Tabular.Fact.Sales", "Quantity Sold" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "Tabular.Fact.Sales", "Total Value" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "Tabular.Fact.Sales", "Unit Cost" );
            CreateRelationship(ctx, EntityAssociationType.Api, EntityAssociationType.Api, "Tabular.Fact.Sales", "Unit Price" );
            
        }

        /// <summary>
        /// Finds both ends, adds the target to the source's Targets collection unless a target with
        /// the same name is already there, and saves. The duplicate check compares names only. For
        /// example, a second call for "Fact.Sales" to "Customer Address" finds the name in Targets
        /// and adds nothing, but it still calls SaveChanges.
        /// </summary>
        private static void CreateRelationship(BiPortalDbContext ctx,
                                               EntityAssociationType sourceType,
                                               EntityAssociationType targetType,
                                               string fromName,
                                               string toName)
        {
            // Both sides of the association comparison are cast to int?, so the enum values are
            // compared as their numeric values. First throws if no entity has this name and
            // association type, and it takes an arbitrary one if several share them under
            // different asset types.
            var from = ctx.Entity.First(x => x.Name == fromName && (int?)x.AssociationType == (int?)sourceType);
            var to = ctx.Entity.First(x => x.Name == toName && (int?)x.AssociationType == (int?)targetType);

            // Associate source and target
            if (from.Targets == null)
            {
                // A null collection is replaced with a new list that already holds the target, so
                // the first link for a source needs no separate Add.
                from.Targets = new List<BiPortal.Models.Entities.Entity> { to };
            }
            else
            {
                // Only add this if it has not been done already
                if (!from.Targets.Any(x => x.Name == toName))
                    from.Targets.Add(to);
            }

            // Saving after every link keeps each relationship independent: a failure in a later
            // call does not undo the links already written.
            ctx.SaveChanges();
        }
    }
}
