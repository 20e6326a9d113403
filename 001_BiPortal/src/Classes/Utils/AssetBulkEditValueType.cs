/*
 * String keys naming which asset field a bulk edit changes. nameof makes each value equal its
 * constant's name, so Tags is "Tags".
 */
namespace BiPortal.Classes.Utils;

internal static class AssetBulkEditValueType
{
    public const string DraftArea = nameof(DraftArea);
    public const string Experts = nameof(Experts);
    public const string Tags = nameof(Tags);
    public const string Termsets = nameof(Termsets);
    public const string Published = nameof(Published);
    public const string CustomAttributes = nameof(CustomAttributes);
}
