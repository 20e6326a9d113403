/*
 * Pbi AOD item kinds; Dashboard, not Unknown, is the default zero value.
 */
namespace BiPortal.Classes.EmbedApi.PbiAod;

internal enum PbiAodItemType
{
    Dashboard, 
    Report, 
    Dataset,
    Tile,
    Unknown
}
