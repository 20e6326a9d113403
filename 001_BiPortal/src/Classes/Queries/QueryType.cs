/*
 * Kinds of asset query, from boards and search to authorized audience.
 */
namespace BiPortal.Classes.Queries;

public enum QueryType
{
    Board, Search, WhatsHot, WhatsNew, Favourites, AssetSummary, AuthorizedAudience
}
