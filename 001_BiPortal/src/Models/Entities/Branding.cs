/*
 * Stores named branding settings, each with a current Value, a DefaultValue and a type kept as
 * text. DefaultValues builds the full factory set, and DefaultLessColours and DefaultTitle filter
 * that set. Because of this, each call returns newly created objects, and callers may change them
 * without affecting later calls.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using BiPortal.Classes.Utils;
using BiPortal.Models.Enums;

namespace BiPortal.Models.Entities
{
    public class Branding
    {
        public int Id { get; set; }
        public string DisplayName { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string DefaultValue { get; set; }
        public string Type { get; set; }

        /// <summary>
        /// Not a column. The getter parses Type into BrandingTypes, and the setter writes the enum
        /// name back, so Type holds text such as "LessColor".
        /// </summary>
        [NotMapped]
        public BrandingTypes BrandingType
        {
            get
            {
                return this.Type.ParseEnum<BrandingTypes>();
            }
            set { this.Type = value.ToString(); }
        }

        /// <summary>
        /// Returns twelve entries in a fixed order: nine LessColor colours, then Title,
        /// CustomCssVersion and PageTitle. In each entry Value starts equal to DefaultValue, and
        /// CustomCssVersion starts at "0".
        /// </summary>
        public static List<Branding> DefaultValues()
        {
            var values = new List<Branding>();

            values.Add(new Branding() { DisplayName = "Accent Color", Name = "color-accent", Value = "#fbad45", DefaultValue = "#fbad45", BrandingType = BrandingTypes.LessColor });
            values.Add(new Branding() { DisplayName = "Font Color", Name = "color-font", Value = "#949ba2", DefaultValue = "#949ba2", BrandingType = BrandingTypes.LessColor });
            values.Add(new Branding() { DisplayName = "Background Color", Name = "background-color", Value = "#2f323b", DefaultValue = "#2f323b", BrandingType = BrandingTypes.LessColor });
            values.Add(new Branding() { DisplayName = "Background Light Color", Name = "background-light-color", Value = "#44464f", DefaultValue = "#44464f", BrandingType = BrandingTypes.LessColor });
            values.Add(new Branding() { DisplayName = "Emphasized Color", Name = "color-emphasized", Value = "#ffffff", DefaultValue = "#ffffff", BrandingType = BrandingTypes.LessColor });
            values.Add(new Branding() { DisplayName = "Background Top Color", Name = "background-nav-color", Value = "#ffffff", DefaultValue = "#ffffff", BrandingType = BrandingTypes.LessColor });
            values.Add(new Branding() { DisplayName = "Font Top Color", Name = "color-top-nav", Value = "#949ba2", DefaultValue = "#949ba2", BrandingType = BrandingTypes.LessColor });
            values.Add(new Branding() { DisplayName = "Background Logo Color", Name = "background-logo-color", Value = "#ffcc06", DefaultValue = "#ffcc06", BrandingType = BrandingTypes.LessColor });
            values.Add(new Branding() { DisplayName = "Font Logo Color", Name = "color-logo", Value = "#ffffff", DefaultValue = "#ffffff", BrandingType = BrandingTypes.LessColor });
            values.Add(new Branding() { DisplayName = "Title", Name = "Title", Value = "Landeto Publish", DefaultValue = "Landeto Publish", BrandingType = BrandingTypes.Title });
            values.Add(new Branding() { DisplayName = "Custom Css Version", Name = "CustomCssVersion", Value = "0", DefaultValue = "0", BrandingType = BrandingTypes.CustomCssVersion });
            values.Add(new Branding() { DisplayName = "Page Title", Name = "pageTitle", Value = "Landeto Publish", DefaultValue = "Landeto Publish", BrandingType = BrandingTypes.PageTitle});

            return values;
        }
        
        /// <summary>
        /// Keeps only the nine LessColor entries, in their original order.
        /// </summary>
        public static List<Branding> DefaultLessColours()
        {
            return DefaultValues().Where(x => x.BrandingType == BrandingTypes.LessColor).ToList();
        }

        /// <summary>
        /// DefaultValues holds exactly one Title entry, so this returns it rather than null. The
        /// separate PageTitle entry has its own type and is not matched.
        /// </summary>
        public static Branding DefaultTitle()
        {
            return DefaultValues().FirstOrDefault(x => x.BrandingType == BrandingTypes.Title);
        }
    }
}
