/*
 * Seeds three pinned, optional short-text custom attribute types, each owned by the internal
 * source system and linked to existing asset types found by their type and subtype. Setup reads
 * the source system and asset types from the same context it writes to, so those rows must be
 * seeded before it runs. It then upserts the attribute types and saves once.
 */
using BiPortal.Models;
using BiPortal.Models.Entities;
using BiPortal.Models.Enums;
using System.Data.Entity.Migrations;
using System.Linq;

namespace BiPortal.Classes.DataGlossary
{
    public class SampleCustomAttributes
    {
        /// <summary>
        /// Can be called repeatedly against the same database, because the upsert below is keyed on
        /// attribute name.
        /// </summary>
        public static void Setup(BiPortalDbContext ctx)
        {
            // The enum name is compared as text with the stored Type column. If no internal source
            // system exists, FirstOrDefault yields null and reading Id throws before anything is
            // staged.
            var internalSourceSystemId = ctx.SourceSystems.FirstOrDefault(x => x.Type == ConnectorTypes.Internal.ToString()).Id;

            // Rows are matched on Name, so a second run updates these three types instead of
            // inserting duplicates, while a renamed attribute would be added as a new row. Each
            // asset-type lookup uses First, which throws if no row has that Type and SubType pair.
            ctx.CustomAttributeTypes.AddOrUpdate(x => x.Name, new CustomAttributeType[]
            {
                new CustomAttributeType
                {
                    // All three types share this one source system id.
                    SourceSystemId = internalSourceSystemId,
                    Name = "System Subject Matter Expert",
                    Description = "Enter the SME for this entity.",
                    Type = "Text",
                    SubType = "Short",
                    IsRequired = false,
                    IsPinned = true,
                    EntityTypes = new System.Collections.Generic.List<BIAssetType>
                    {
                        ctx.BIAssetTypes.First(x => x.Type == "Data Source" && x.SubType == "Database"),
                        ctx.BIAssetTypes.First(x => x.Type == "Data Source" && x.SubType == "API")
                    }
                },
                new CustomAttributeType
                {
                    SourceSystemId = internalSourceSystemId,
                    Name = "Description",
                    Description = "Enter the description for this entity.",
                    Type = "Text",
                    SubType = "Short",
                    IsRequired = false,
                    IsPinned = true,
                    EntityTypes = new System.Collections.Generic.List<BIAssetType>
                    {
                        ctx.BIAssetTypes.First(x => x.Type == "Power BI" && x.SubType == "Report"),
                        ctx.BIAssetTypes.First(x => x.Type == "Field" && x.SubType == "Calculated Column"),
                        ctx.BIAssetTypes.First(x => x.Type == "Table" && x.SubType == "Fact"),
                        ctx.BIAssetTypes.First(x => x.Type == "Table" && x.SubType == "Staging"),
                        ctx.BIAssetTypes.First(x => x.Type == "Term" && x.SubType == ""),
                        ctx.BIAssetTypes.First(x => x.Type == "Tabular Model Table" && x.SubType == "Fact")
                    }
                },
                new CustomAttributeType
                {
                    SourceSystemId = internalSourceSystemId,
                    Name = "Calculation",
                    Description = "Enter the calculation for this entity.",
                    Type = "Text",
                    SubType = "Short",
                    IsRequired = false,
                    IsPinned = true,
                    EntityTypes = new System.Collections.Generic.List<BIAssetType>
                    {
                        ctx.BIAssetTypes.First(x => x.Type == "Field" && x.SubType == "Measure"),
                        ctx.BIAssetTypes.First(x => x.Type == "Field" && x.SubType == "Calculated Column")
                    }
                }
            });

            // Nothing is written before this call, so a throw in any lookup above leaves the
            // database unchanged.
            ctx.SaveChanges();
        }
    }
}
