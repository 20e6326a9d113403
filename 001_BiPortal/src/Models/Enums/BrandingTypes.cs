/*
 * Kinds of branding entry: colours, settings, titles and custom CSS version.
 */
namespace BiPortal.Models.Enums
{
    public enum BrandingTypes
    {
        LessColor,
        LessSetting,
        Setting,
        Title,
        CustomCssVersion,
        PageTitle
    }
}
