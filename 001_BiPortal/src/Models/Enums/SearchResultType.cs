/*
 * Whether a search hit is an asset or an entity.
 */
namespace BiPortal.Models.Enums;

public enum SearchResultType
{
    Asset,
    Entity
}
