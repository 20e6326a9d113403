using BiPortal.Models.DTOs;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace BiPortal.Classes.Queries
{
    /// <summary>
    /// Builds one SQL statement in stages; call SelectBy first, then JoinBy, WhereBy and OrderBy in
    /// that order, because each appends its clause to Query and the builders read the pairs added
    /// by earlier stages.
    /// </summary>
    internal class AssetSqlQuery
    {
        private const string KEY_SOURCESYSTEMID = "sourceSystem";

        // Current raw SQL statement that will be executed
        private string Query { get; set; }

        // List of URL string query keys and values used to help create the Raw SQL statement and parameters
        private IList<KeyValuePair<String, String>> KeyValuePairs { get; set; }

        // Join builder class that helps with joins based of the list of key value pairs - terms, viewType
        private JoinBuilder JoinBuilder { get; set; }

        // Where builder class that helps with filtering based of the list of key value pairs - assetTypes
        private WhereBuilder WhereBuilder { get; set; }

        // Ordering builder class that sorts the select statement based of the list of key value pairs - viewType
        private OrderByBuilder OrderByBuilder { get; set; }

        // Original list of SQL Parameters used in each class
        internal List<SqlParameter> SqlParams { get; private set; }

        // Keys whose values are written into the statement as SQL text; only this class adds them
        private static readonly string[] RawSqlKeys = { "joinby", "whereby", "orderby" };

        /// <summary>
        /// Pairs keyed joinby, whereby or orderby are dropped whatever their casing, so only this
        /// class can add those clauses. A null list stays null, and every later stage then throws.
        /// </summary>
        public AssetSqlQuery(IList<KeyValuePair<String, String>> keyValuePairs)
        {
            Query = string.Empty;
            KeyValuePairs = keyValuePairs == null
                ? null
                : keyValuePairs
                    .Where(a => a.Key == null || !RawSqlKeys.Contains(a.Key.ToLowerInvariant()))
                    .ToList();
            SqlParams = new List<SqlParameter>();
        }

        /// <summary>
        /// Gives the statement text so far; a null instance throws.
        /// </summary>
        public static implicit operator string(AssetSqlQuery q)
        {
            return q.Query;
        }

        public static implicit operator AssetSqlQuery(List<KeyValuePair<String, String>> keyValuePairs)
        {
            return new AssetSqlQuery(keyValuePairs);
        }

        public override string ToString()
        {
            return Query;
        }

        /// <summary>
        /// Query to select default result sub-queries and SQL statements
        /// </summary>
        /// <param name="queryType">SQL select by param - possible values (Board, Favourites, Search, WhatsHot, WhatsNew, AssetSummary, AuthorizedAudience)</param>
        /// <param name="userId">Id of the current user</param>
        /// <param name="allowedAssetIds">Asset ids the user may see</param>
        /// <param name="biAssetId">Asset id required for audience queries</param>
        /// <returns>AssetSqlQuery.SelectBy</returns>
        internal AssetSqlQuery SelectBy(QueryType queryType, string userId, string allowedAssetIds, int biAssetId = 0)
        {
            switch (queryType)
            {
                case QueryType.Board:
                    Query += AssetQueries.GetBoard(userId, allowedAssetIds);
                    break;
                case QueryType.Favourites:
                    Query += AssetQueries.GetFavourites(userId, allowedAssetIds);
                    break;
                case QueryType.Search:
                    // Keys are compared in upper case, so "qType" and "QTYPE" both match. A pair
                    // with a null key throws here.
                    KeyValuePair<String, String> qType = KeyValuePairs.FirstOrDefault(a => a.Key.ToUpper() == "QTYPE");
                    KeyValuePair<String, String> isPublished = KeyValuePairs.FirstOrDefault(a => a.Key.ToUpper() == "ISPUBLISHED");
                    // The default pair means qType was not sent. When qType is sent but
                    // isPublished is not, a qType of "Board" reads the null value and throws.
                    // A qType of "Search" is the search itself, so it takes the full-text query below.
                    if (!qType.Equals(new KeyValuePair<String, String>()) && qType.Value != nameof(QueryType.Search) && (qType.Value.ToUpper() != "BOARD" || isPublished.Value.ToUpper() == "FALSE")) // Means only a different view type is needed as its not the board page 
                    {
                        // Parsing is case-sensitive and must match a QueryType name.
                        if (!Enum.TryParse(qType.Value, out QueryType type))
                        {
                            throw new ArgumentException("Query Type is not recognised.");
                        }
                        SelectBy(type, userId, allowedAssetIds, biAssetId);
                        KeyValuePair<String, String> value = KeyValuePairs.FirstOrDefault(a => a.Key.ToUpper() == "SEARCH");
                        string addedSearchTerm = value.Value;
                        // The search text goes in as a parameter and is never concatenated into
                        // the SQL.
                        SqlParams.Add(new SqlParameter("@SearchTerm", addedSearchTerm));

                        // Filters the selected view type down to the assets matching the search term.
                        KeyValuePairs.Add(new KeyValuePair<string, string>("whereby", @"a.Id in (SELECT SR.SourceId FROM [SearchResult] SR
                                inner join FREETEXTTABLE(
                                    [SearchResult],
                                    [Data],
                                    @SearchTerm
                                ) as FTT on FTT.[Key] = SR.[Id] where SR.SourceType = 'Asset')"));
                    }
                    else // New query selects all the relevant to the search query for the FTS
                    {
                        Query += AssetQueries.GetSearch(userId, allowedAssetIds);
                        // Consumed by OrderBy; because OrderBy() defaults to DESC, the best
                        // free-text rank comes first.
                        KeyValuePairs.Add(new KeyValuePair<string, string>("orderby", "a.searchRank"));
                    }
                    break;
                case QueryType.WhatsHot:
                    Query += AssetQueries.GetPopular(userId, allowedAssetIds);
                    break;
                case QueryType.WhatsNew:
                    Query += AssetQueries.GetRecent(userId, allowedAssetIds);
                    break;
                case QueryType.AssetSummary:
                    Query += AssetQueries.GetAssetSummary();
                    break;
                case QueryType.AuthorizedAudience:
                    // Zero is the default argument, so leaving it out fails here and never reaches
                    // the audience query.
                    if (biAssetId == 0) throw new ArgumentException("BIAsset ID is required for audience queries.");

                    Query += AssetQueries.GetAuthorizedAudience(biAssetId);
                    break;

            }
            return this;
        }

        /// <summary>
        /// Restricts the selected assets to the allowed draft areas
        /// </summary>
        /// <returns>AssetSqlQuery.ApplyTargetingConstraints</returns>
        internal AssetSqlQuery ApplyTargetingConstraints(IList<int> allowedDraftAreaIds)
        {
            // Ids are ints, so the inline text is only digits and commas. For example, [3,7]
            // becomes "(3,7)". An empty list gives "()", which SQL Server rejects.
            String inList = "(" + string.Join(",", allowedDraftAreaIds) + ")";
            KeyValuePairs.Add(new KeyValuePair<string,string>("whereby", "a.DraftAreaId in " + inList));
            return this;
        }
        
        /// <summary>
        /// Keeps the first rows of a ranked selection (WhatsHot, WhatsNew)
        /// </summary>
        /// <returns>AssetSqlQuery.LimitRows</returns>
        internal AssetSqlQuery LimitRows(int count)
        {
            KeyValuePairs.Add(new KeyValuePair<string, string>("whereby", "a.RowNumber <= " + count));
            return this;
        }

        /// <summary>
        /// Applies column terms slicer and additional columns based of the KeyValuePair list
        /// </summary>
        /// <returns>AssetSqlQuery.JoinBy</returns>
        internal AssetSqlQuery JoinBy()
        {
            JoinBuilder = new JoinBuilder(KeyValuePairs);

            // Only non-empty join text is appended, which avoids stray whitespace blocks.
            if (JoinBuilder.Combined.Count() > 0)
            {
                Query += $@"  
                          {JoinBuilder.Combined}
                      ";
            }
            SqlParams.AddRange(JoinBuilder.SqlParams);
            return this;
        }

        /// <summary>
        /// Applies the filter to the SQL select statement based off the key value pair list
        /// </summary>
        /// <returns>AssetSqlQuery.WhereBy</returns>
        internal AssetSqlQuery WhereBy()
        {
            WhereBuilder = new WhereBuilder(KeyValuePairs);

            // WHERE is only emitted when at least one filter exists.
            if (WhereBuilder.Combined.Count() > 0)
            {
                Query += $@"  
                      WHERE
                          {WhereBuilder.Combined}
                      ";
            }
            SqlParams.AddRange(WhereBuilder.SqlParams);
            return this;
        }

        /// <summary>
        /// Orders the SQL select by statement based off of the key value pair list
        /// </summary>
        /// <returns>AssetSqlQuery.OrderBy</returns>
        internal AssetSqlQuery OrderBy()
        {
            return OrderBy("DESC");
        }

        /// <summary>
        /// The value is the default direction; alphabetical, popular and recency view types
        /// override it.
        /// </summary>
        internal AssetSqlQuery OrderBy(string value)
        {
            OrderByBuilder = new OrderByBuilder(KeyValuePairs, value);

            if (OrderByBuilder.Combined.Count() > 0)
            {
                Query += $@"
                            ORDER BY {OrderByBuilder.Combined} {OrderByBuilder.Direction}
                        ";
            }
            SqlParams.AddRange(OrderByBuilder.SqlParams);

            return this;
        }
    }

    internal static class AssetSqlQueryExtensions
    {
        internal static List<T> ExecuteQuery<T>(this AssetSqlQuery value, Models.BiPortalDbContext ctx)
        {
            return ctx.Database.
                SqlQuery<T>(value.ToString(), value.SqlParams.ToArray()).ToList();
        }

        internal static List<AssetCard> ExecuteAssetCardQuery(this AssetSqlQuery value, Models.BiPortalDbContext ctx)
        {
            // The query returns one row per asset and term, so assets repeat. Grouping by Id keeps
            // the first row's card fields, in the order rows came back.
            var query = value.ExecuteQuery<AssetCardTermDto>(ctx);

            List<AssetCardTermDto> assetCardTerms = query.GroupBy(x => x.Id).Select(x => x.FirstOrDefault()).ToList();

            List<AssetCard> assetCards = new List<AssetCard>();

            foreach (var asset in assetCardTerms)
            {
                // Get a list of unique term sets
                List<TaggedTermSet> taggedTermSets = new List<TaggedTermSet>();
                // This scans every row again for each asset, so the cost grows with assets times
                // rows.
                var termSets = query.Where(x => x.Id == asset.Id).Select(x => new { x.TermSetId, x.TermId });
                foreach (var singleResult in termSets)
                {
                    var ts = taggedTermSets.FirstOrDefault(t => t.TermSet == singleResult.TermSetId);
                    if (ts == null)
                    {
                        // Term sets are created in the order they first appear; a duplicate term
                        // row adds the same TermId twice.
                        ts = new TaggedTermSet() { TermSet = singleResult.TermSetId, Terms = new List<int>() };
                        taggedTermSets.Add(ts);
                    }
                    ts.Terms.Add(singleResult.TermId);
                }

                // Get DraftArea if applicable
                DraftAreaDto draftArea = null;
                // Zero means no draft area. Each nonzero id costs a separate database round trip.
                if (asset.DraftAreaId != 0)
                {
                    var draftAreaEntity = ctx.DraftAreas.FirstOrDefault(da => da.Id == asset.DraftAreaId);
                    draftArea = DraftAreaDto.FromEntity(draftAreaEntity);
                }

                AssetCard assetCard = new AssetCard()
                {
                    Id = asset.Id,
                    Name = asset.Name,
                    Connection = asset.Connection,
                    AssetTypeId = asset.AssetTypeId,
                    Category = asset.Category,
                    Description = asset.Description,
                    Type = asset.Type,
                    SubType = asset.SubType,
                    CardLayout = asset.CardLayout,
                    Icon = asset.Icon,
                    IconColor = asset.IconColor,
                    Tags = asset.Tags,
                    Experts = asset.Experts,
                    ShowLink = asset.ShowLink,
                    SourceSystemId = asset.SourceSystemId,
                    SourceSystemType = asset.SourceSystemType,
                    EmbedParameters = asset.EmbedParameters,
                    EmbedAsset = asset.EmbedAsset,
                    OAuthProxyId = asset.OAuthProxyId,
                    IsFavourite = asset.IsFavourite,
                    Usage = asset.Usage,
                    Terms = taggedTermSets,
                    DraftArea = draftArea
                };
                assetCards.Add(assetCard);
            }

            return assetCards;
        }
    }
}
