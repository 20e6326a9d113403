/*
 * Builds the default list of asset types seeded into a new environment. Get builds 26 entries on
 * each call. Every entry carries SourceSystemId 1, Category "Data Catalogue", ShowLink true and
 * the same Url action JSON. Entries differ only by Type, SubType, icon class and icon colour.
 */
using BiPortal.Models.Entities;
using System.Collections.Generic;

namespace BiPortal.Classes.SeedData
{
    /// <summary>
    /// Default Entity Types for a new environment.
    /// </summary>
    public class EntityTypeDefaults
    {
        /// <summary>
        /// The list and its objects are created inside the call, so a caller may edit or save them
        /// without affecting later calls. Each Type is paired with one or more SubTypes, and the
        /// Term entry uses an empty SubType. All (Type, SubType) pairs are distinct, while subtypes
        /// such as Dimension and Fact recur under several Types.
        /// </summary>
        public static List<BIAssetType> Get()
        {
            // JSON action shared by every entry. It is marked as default, declares type Url, needs
            // no template, and defines one parameter displayed as Url whose token is {{Url}}.
            // Quotes are escaped for the C# literal. The double braces are plain characters here,
            // since the string is only assigned to Action and never passed to string.Format.
            const string urlAction = "{\"default\":true,\"params\":[{\"description\":\"Placeholder\",\"displayName\":\"Url\",\"token\":\"{{Url}}\"}],\"requiresTemplate\":false,\"template\":\"\",\"type\":\"Url\"}";

            // Icon values are Font Awesome class names. Colours follow the Type rather than the
            // SubType: every Field entry uses #6b96b2 and every Data Source entry uses #f5a212,
            // while both Power BI table types share #d4ac0d. Icons are fixed per Type for tables
            // and models (fa-table, fa-cube) but vary by SubType for fields and data sources, with
            // fa-calculator used for both Calculated Column and Measure.
            var entityTypes = new List<BIAssetType>()
            {
                new BIAssetType{SourceSystemId = 1, Type = "Term", SubType = "", Category = "Data Catalogue", Icon = "fa fa-tag", IconColor="#2A5775", ShowLink = true, Action = urlAction},
                new BIAssetType{SourceSystemId = 1, Type = "Data Source", SubType = "API", Category = "Data Catalogue", Icon = "fa fa-rss", IconColor="#f5a212", ShowLink = true, Action = urlAction},
                new BIAssetType{SourceSystemId = 1, Type = "Data Source", SubType = "Data Warehouse", Category = "Data Catalogue", Icon = "fa fa-industry", IconColor="#f5a212", ShowLink = true, Action = urlAction},
                new BIAssetType{SourceSystemId = 1, Type = "Data Source", SubType = "Database", Category = "Data Catalogue", Icon = "fa fa-database", IconColor="#f5a212", ShowLink = true, Action = urlAction},
                new BIAssetType{SourceSystemId = 1, Type = "Field", SubType = "Calculated Column", Category = "Data Catalogue", Icon = "fa fa-calculator", IconColor="#6b96b2", ShowLink = true, Action = urlAction},
                new BIAssetType{SourceSystemId = 1, Type = "Field", SubType = "Dimension Attribute", Category = "Data Catalogue", Icon = "fa fa-id-card", IconColor="#6b96b2", ShowLink = true, Action = urlAction},
                new BIAssetType{SourceSystemId = 1, Type = "Field", SubType = "Fact", Category = "Data Catalogue", Icon = "fa fa-balance-scale", IconColor="#6b96b2", ShowLink = true, Action = urlAction},
                new BIAssetType{SourceSystemId = 1, Type = "Field", SubType = "Fact Attribute", Category = "Data Catalogue", Icon = "fa fa-columns", IconColor="#6b96b2", ShowLink = true, Action = urlAction},
                new BIAssetType{SourceSystemId = 1, Type = "Field", SubType = "Identifier", Category = "Data Catalogue", Icon = "fa fa-key", IconColor="#6b96b2", ShowLink = true, Action = urlAction},
                new BIAssetType{SourceSystemId = 1, Type = "Field", SubType = "Measure", Category = "Data Catalogue", Icon = "fa fa-calculator", IconColor="#6b96b2", ShowLink = true, Action = urlAction},
                new BIAssetType{SourceSystemId = 1, Type = "Model", SubType = "Multi-Dimensional", Category = "Data Catalogue", Icon = "fa fa-cube", IconColor="#109494", ShowLink = true, Action = urlAction},
                new BIAssetType{SourceSystemId = 1, Type = "Model", SubType = "Power BI", Category = "Data Catalogue", Icon = "fa fa-cube", IconColor="#109494", ShowLink = true, Action = urlAction},
                new BIAssetType{SourceSystemId = 1, Type = "Model", SubType = "Tabular", Category = "Data Catalogue", Icon = "fa fa-cube", IconColor="#109494", ShowLink = true, Action = urlAction},
                new BIAssetType{SourceSystemId = 1, Type = "Multi-Dimensional Table", SubType = "Dimension", Category = "Data Catalogue", Icon = "fa fa-table", IconColor="#e53401", ShowLink = true, Action = urlAction},
                new BIAssetType{SourceSystemId = 1, Type = "Multi-Dimensional Table", SubType = "Fact", Category = "Data Catalogue", Icon = "fa fa-table", IconColor="#e53401", ShowLink = true, Action = urlAction},
                new BIAssetType{SourceSystemId = 1, Type = "Paginated Report", SubType = "Data Set", Category = "Data Catalogue", Icon = "fa fa-list-alt", IconColor="#A9DFCB", ShowLink = true, Action = urlAction},
                new BIAssetType{SourceSystemId = 1, Type = "Power BI Model Table", SubType = "Dimension", Category = "Data Catalogue", Icon = "fa fa-table", IconColor="#d4ac0d", ShowLink = true, Action = urlAction},
                new BIAssetType{SourceSystemId = 1, Type = "Power BI Model Table", SubType = "Fact", Category = "Data Catalogue", Icon = "fa fa-table", IconColor="#d4ac0d", ShowLink = true, Action = urlAction},
                new BIAssetType{SourceSystemId = 1, Type = "Power BI Report Table", SubType = "Dimension", Category = "Data Catalogue", Icon = "fa fa-table", IconColor="#d4ac0d", ShowLink = true, Action = urlAction},
                new BIAssetType{SourceSystemId = 1, Type = "Power BI Report Table", SubType = "Fact", Category = "Data Catalogue", Icon = "fa fa-table", IconColor="#d4ac0d", ShowLink = true, Action = urlAction},
                new BIAssetType{SourceSystemId = 1, Type = "Table", SubType = "Dimension", Category = "Data Catalogue", Icon = "fa fa-table", IconColor="#4da36a", ShowLink = true, Action = urlAction},
                new BIAssetType{SourceSystemId = 1, Type = "Table", SubType = "Fact", Category = "Data Catalogue", Icon = "fa fa-table", IconColor="#4da36a", ShowLink = true, Action = urlAction},
                new BIAssetType{SourceSystemId = 1, Type = "Table", SubType = "Source", Category = "Data Catalogue", Icon = "fa fa-table", IconColor="#4da36a", ShowLink = true, Action = urlAction},
                new BIAssetType{SourceSystemId = 1, Type = "Table", SubType = "Staging", Category = "Data Catalogue", Icon = "fa fa-table", IconColor="#4da36a", ShowLink = true, Action = urlAction},
                new BIAssetType{SourceSystemId = 1, Type = "Tabular Model Table", SubType = "Dimension", Category = "Data Catalogue", Icon = "fa fa-table", IconColor="#18afdf", ShowLink = true, Action = urlAction},
                new BIAssetType{SourceSystemId = 1, Type = "Tabular Model Table", SubType = "Fact", Category = "Data Catalogue", Icon = "fa fa-table", IconColor="#18afdf", ShowLink = true, Action = urlAction},
            };

            // The returned list keeps the initializer's order, with Term at index 0 and the other
            // entries grouped by Type. A new default type needs its own line above, repeating the
            // shared fields unless it needs different values.
            return entityTypes;
        }
    }
}
