namespace BiPortal.Models.Enums;

/// <summary>
/// This enumeration specifies the known file types that can be found in entries of
/// the StoredFiles table within the application database.
/// </summary>
public enum StoredFileType
{
    /// <summary>
    /// Unknown is 0, the default for unset entries.
    /// </summary>
    Unknown,
    TileImages,
    BrandingLogo,
    Css,
    CombinedCss,
    AssetTypeLibrary,
    GlobalAssetType,
    PageLogo,
    EOTCustomFont,
    OTFCustomFont,
    SVGCustomFont,
    TTFCustomFont,
    WOFFCustomFont
}
