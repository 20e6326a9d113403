/*
 * Builds SQL Server query text for asset listings: the board, full-text search, a user's
 * favourites, popular and recent assets, a per-asset usage summary, and the term audiences for one
 * asset. Each method returns a string and runs nothing itself. The list queries share one column
 * shape built from the same joins and CASE expressions, and each takes a user id, escaped by
 * EscapeLiteral, plus a caller-written SQL subquery of allowed asset ids that is pasted in as a
 * derived table. Each list query also attaches the asset's monthly usage for roughly the last 24
 * months as a JSON column.
 */
using BiPortal.Models.Enums;

namespace BiPortal.Classes.Queries
{
    /// <summary>
    /// Holds only static members, so the query builders can be called in any order and share no
    /// state beyond the TagQuery constant.
    /// </summary>
    internal class AssetQueries
    {
        #region "Constants"
        /// <summary>
        /// Correlated subquery over the outer alias a, so it only works inside a query whose
        /// BIAsset alias is a. It gathers the asset's published tags with FOR JSON PATH, which
        /// gives text like [{"Value":"x"},{"Value":"y"}]. The first REPLACE removes each {"Value":
        /// and the second turns each "} into a bare quote, leaving ["x","y"]. When the asset has no
        /// published tags, FOR JSON returns NULL, so the Tags column is NULL rather than an empty
        /// array.
        /// </summary>
        internal const string TagQuery = "REPLACE(REPLACE((\r\n    select Tag.[Value] from Tag \r\n    left join TagBIAsset on TagBIAsset.Tag_Id = Tag.Id\r\n    where Tag.IsPublished = '1' and TagBIAsset.BIAsset_Id = a.Id\r\n    FOR JSON PATH ), '{\"Value\":', ''), '\"}', '\"') \r\nas Tags";
        #endregion

        #region "Methods"
        /// <summary>
        /// Doubles each single quote so the value can sit between single quotes in a SQL literal.
        /// For example, o'neil becomes o''neil, which SQL Server reads back as o'neil.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            // A null input returns null. String concatenation and interpolation in C# render null
            // as empty text, so a null user id becomes an empty literal.
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Returns every allowed asset in the shared list shape, with no search or ranking.
        /// allowedAssetIds must be a complete SELECT that yields a column named Id. The INNER JOIN
        /// at the end drops any asset whose id it does not return.
        /// </summary>
        internal static string GetBoard(string userId, string allowedAssetIds)
        {
            // The tag subquery is written inline here with doubled quotes; it is the same SQL text
            // as TagQuery. In EmbedAsset the first matching WHEN wins. An asset embeds only if it
            // is not marked DoNotEmbed, its type allows embedding, an AssetLibrary row exists that
            // is valid and has embedding, any required OAuth proxy list is not '[]', and any
            // required HTTP call id is not 0. The Term joins are LEFT joins, so an asset linked to
            // two terms appears as two rows, and one with none gets TermId 0 and TermSetId 0. The
            // usage cut-off formats GETDATE() minus 24 months as yyyymmdd (style 112) and keeps
            // its first six characters, yyyymm. Only YearMonthId values after that month are kept.
            return @"SELECT * from (SELECT a.Id, 
		                a.Name, 
                        a.Description,
		                a.Connection, 
		                a.BIAssetTypeId AS AssetTypeId, 
                        t.Category,
		                t.Type,
		                t.SubType,
		                t.Icon,
		                t.IconColor,
                        t.CardLayout,
		                REPLACE(REPLACE((
    select Tag.[Value] from Tag 
    left join TagBIAsset on TagBIAsset.Tag_Id = Tag.Id
    where Tag.IsPublished = '1' and TagBIAsset.BIAsset_Id = a.Id
    FOR JSON PATH ), '{""Value"":', ''), '""}', '""') 
as Tags, 
		                a.Experts,
                        t.ShowLink,
                        a.SourceSystemId, 
                        ss.Type AS SourceSystemType,
                        a.EmbedParameters,
                        CAST (CASE WHEN a.DoNotEmbed = 1 THEN 0
							WHEN t.EmbedAssets = 0 THEN 0
							WHEN lib.Id IS NULL OR lib.IsValid = 0 OR lib.HasEmbedding = 0 THEN 0
							WHEN lib.RequiresOAuthProxy = 1 AND t.OAuthProxyIds = '[]' THEN 0
                            WHEN lib.RequiresHttpCall = 1 AND t.HttpCallId = 0 THEN 0
						ELSE 1 END AS bit) AS EmbedAsset,
                        a.OAuthProxyId,
						CAST (CASE WHEN uf.AssetId IS NULL 
							THEN 0 
							ELSE 1 
						END AS bit) AS IsFavourite,
                        i.Usage,
                       ISNULL(term.Id,0) as TermId,
                       ISNULL(term.TermSetId,0) as TermSetId,
                       ISNULL(a.DraftAreaId,0) as DraftAreaId
                FROM BIAsset a
            INNER JOIN BIAssetType t
                    ON a.BIAssetTypeId = t.Id
            INNER JOIN SourceSystem ss
	                    ON a.SourceSystemId = ss.Id
            LEFT JOIN AssetLibrary lib
						ON t.Id = lib.Id
            LEFT JOIN DraftArea da 
                        ON a.DraftAreaId = da.Id
			LEFT JOIN UserFavourites uf
				ON a.Id = uf.AssetId
				AND uf.[User] = '" + EscapeLiteral(userId) + @"'
            LEFT JOIN TermBIAsset termBIAsset
						ON a.Id = termBIAsset.BIAsset_Id
			Left Join Term term
						ON termBIAsset.Term_Id = term.Id
            OUTER APPLY 
            (  
	            SELECT at.AssetId AS assetId,
                        at.Interactions AS interactions,
			            at.UniqueInteractions AS uniqueInteractions,
			            at.YearMonthId AS yearMonthId
	            FROM  AssetUsage at
		            where at.AssetId = a.Id and 
                    at.YearMonthId > (SELECT (LEFT(CONVERT(varchar,(select DATEADD(MM,-24,GetDate())),112),6)))
	            ORDER BY at.YearMonthId asc
	            FOR JSON AUTO  
            ) i (Usage)
            INNER JOIN (" + allowedAssetIds + @") allowedAssets
            ON a.Id = allowedAssets.Id) a";
        }

        internal static string GetSearch(string userId, string allowedAssetIds)
        {
            // FREETEXTTABLE matches @search against the full-text indexed Data column of
            // SearchResult. It returns [KEY] (the row's full-text key, matched here to sr.Id) and
            // rank. Interpolating SearchResultType.Asset writes the enum member's name into the
            // literal, so only search rows of that source type are joined to BIAsset through
            // SourceId. TagQuery is inserted through interpolation, so its alias a must match the
            // BIAsset alias below. The outer SELECT * FROM (...) a exposes searchRank as an
            // ordinary column of the derived table.
            return $@" SELECT * FROM(SELECT a.Id, 
                                    a.Name, 
                                    a.Description,
                                    a.Connection, 
                                    a.BIAssetTypeId AS AssetTypeId, 
                                    t.Category,
                                    t.Type,
                                    t.SubType,
                                    t.CardLayout,
                                    t.Icon,
                                    t.IconColor,
                                    {TagQuery}, 
                                    a.Experts,
                                    t.ShowLink,
                                    a.SourceSystemId, 
                                    ss.Type AS SourceSystemType,
                                    a.EmbedParameters,
                                    CAST (CASE WHEN a.DoNotEmbed = 1 THEN 0
							                    WHEN t.EmbedAssets = 0 THEN 0
							                    WHEN lib.Id IS NULL OR lib.IsValid = 0 OR lib.HasEmbedding = 0 THEN 0
							                    WHEN lib.RequiresOAuthProxy = 1 AND t.OAuthProxyIds = '[]' THEN 0
                                                WHEN lib.RequiresHttpCall = 1 AND t.HttpCallId = 0 THEN 0
						                    ELSE 1 END AS bit) AS EmbedAsset,
                                    a.OAuthProxyId,
                                    CAST (CASE WHEN uf.AssetId IS NULL 
							                    THEN 0
							                ELSE 1 
						                    END AS bit) AS IsFavourite,
                                    i.Usage,
                                    ISNULL(term.Id,0) as TermId,
                                    ISNULL(term.TermSetId,0) as TermSetId,
                                    ISNULL(a.DraftAreaId,0) as DraftAreaId,
                                    sr.SourceType as SourceType,
                                    ftt.rank as searchRank
                            FROM [SearchResult] AS sr 
                            INNER JOIN FREETEXTTABLE(
                                [SearchResult],
                                [Data], 
                                @search
                            ) AS ftt
                            ON sr.Id = ftt.[KEY]
                            AND sr.SourceType = '{SearchResultType.Asset}'
                            INNER JOIN BIAsset a
                                ON sr.SourceId = a.Id
                            INNER JOIN BIAssetType t
                                ON a.BIAssetTypeId = t.Id
                            INNER JOIN SourceSystem ss
	                            ON a.SourceSystemId = ss.Id
	                        LEFT JOIN AssetLibrary lib
								ON t.Id = lib.Id
                            LEFT JOIN UserFavourites uf
				                ON a.Id = uf.AssetId
				                AND uf.[User] = '{EscapeLiteral(userId)}'
                            LEFT JOIN TermBIAsset termBIAsset
						        ON a.Id = termBIAsset.BIAsset_Id
                            LEFT JOIN DraftArea da 
                                ON a.DraftAreaId = da.Id
			                Left Join Term term
						        ON termBIAsset.Term_Id = term.Id
                             OUTER APPLY 
							(  
								SELECT at.AssetId AS assetId,
                                at.Interactions AS interactions,
			                    at.UniqueInteractions AS uniqueInteractions,
			                    at.YearMonthId AS yearMonthId
	                            FROM  AssetUsage at
		                        where at.AssetId = a.Id and
                                at.YearMonthId > (SELECT (LEFT(CONVERT(varchar,(select DATEADD(MM,-24,GetDate())),112),6)))
	                            ORDER BY at.YearMonthId asc
	                            FOR JSON AUTO  
							) i (Usage)
                             INNER JOIN ({allowedAssetIds}) allowedAssets
                             ON a.Id = allowedAssets.Id)a";
        }

        /// <summary>
        /// Lists only assets the user has marked as favourites that are also in the allowed set.
        /// Because the query starts from UserFavourites and inner-joins BIAsset, IsFavourite is 1
        /// on every returned row.
        /// </summary>
        internal static string GetFavourites(string userId, string allowedAssetIds)
        {
            // The user filter sits in the ON clause of the BIAsset inner join, so favourites of
            // other users produce no row. Only the first segment is an interpolated string. The
            // part after " + allowedAssetIds + " is a plain verbatim string, so braces in it would
            // be literal text. TermId, DraftAreaId and TermSetId appear here in a different order
            // from GetBoard, so results should be read by column name, not by position.
            return $@" SELECT * from (SELECT a.Id, 
		                            a.Name, 
                                    a.Description,
		                            a.Connection, 
		                            a.BIAssetTypeId AS AssetTypeId, 
                                    t.Category,
		                            t.Type,
		                            t.SubType,
                                    t.CardLayout,
		                            t.Icon, 
		                            t.IconColor,
		                            {TagQuery}, 
		                            a.Experts,
                                    t.ShowLink,
                                    a.SourceSystemId, 
                                    ss.Type AS SourceSystemType,
                                    a.EmbedParameters,
                                    CAST (CASE WHEN a.DoNotEmbed = 1 THEN 0
							                    WHEN t.EmbedAssets = 0 THEN 0
							                    WHEN lib.Id IS NULL OR lib.IsValid = 0 OR lib.HasEmbedding = 0 THEN 0
							                    WHEN lib.RequiresOAuthProxy = 1 AND t.OAuthProxyIds = '[]' THEN 0
                                                WHEN lib.RequiresHttpCall = 1 AND t.HttpCallId = 0 THEN 0
						                    ELSE 1 END AS bit) AS EmbedAsset,
                                    a.OAuthProxyId,
                                    CAST (CASE WHEN uf.AssetId IS NULL 
							                    THEN 0 
							                ELSE 1 
						                    END AS bit) AS IsFavourite,
                                    i.Usage,
                                    ISNULL(term.Id,0) as TermId,
                                    ISNULL(a.DraftAreaId,0) as DraftAreaId,
                                    ISNULL(term.TermSetId,0) as TermSetId
                            FROM UserFavourites AS uf 
                            INNER JOIN BIAsset a
	                            ON uf.AssetId = a.Id
                                    AND uf.[User] = '{EscapeLiteral(userId)}' 
                            INNER JOIN BIAssetType t
	                            ON a.BIAssetTypeId = t.Id
                            INNER JOIN SourceSystem ss
	                            ON a.SourceSystemId = ss.Id
                            LEFT JOIN TermBIAsset termBIAsset
						        ON a.Id = termBIAsset.BIAsset_Id
                            LEFT JOIN DraftArea da 
                                ON a.DraftAreaId = da.Id
			                Left Join Term term
						        ON termBIAsset.Term_Id = term.Id
	                        LEFT JOIN AssetLibrary lib
								ON t.Id = lib.Id
                            AND uf.[User] = '{EscapeLiteral(userId)}'
                            OUTER APPLY 
                            (  
	                            SELECT at.AssetId AS assetId,
                                        at.Interactions AS interactions,
			                            at.UniqueInteractions AS uniqueInteractions,
			                            at.YearMonthId AS yearMonthId
	                            FROM  AssetUsage at
		                            where at.AssetId = a.Id and 
                                    at.YearMonthId > (SELECT (LEFT(CONVERT(varchar,(select DATEADD(MM,-24,GetDate())),112),6)))
	                            ORDER BY at.YearMonthId asc
	                            FOR JSON AUTO 
                            ) i (Usage)
                            INNER JOIN (" + allowedAssetIds + @") allowedAssets
                    ON a.Id = allowedAssets.Id)a";
        }

        /// <summary>
        /// Returns allowed assets that have any positive interaction count, ranked by their total.
        /// RowNumber comes from DENSE_RANK over (total DESC, a.Id), so one asset keeps a single
        /// rank across its duplicate term rows. For example, if asset 3 totals 50, asset 7 totals
        /// 50 with two terms, and asset 9 totals 20, then asset 3 gets 1, both rows of asset 7 get
        /// 2, and asset 9 gets 3.
        /// </summary>
        internal static string GetPopular(string userId, string allowedAssetIds)
        {
            // The j apply sums Interactions over all of the asset's AssetUsage rows above zero,
            // not only the last 24 months used for the Usage JSON. An asset with no such rows gets
            // a NULL sum, and the join condition j.Interactions > 0 removes it. Window functions
            // run after the FROM clause and its joins, so the ranks count only the assets that
            // pass the allowed-id and interaction filters. The unqualified Interactions in the
            // ORDER BY resolves to j.Interactions, since i exposes only Usage.
            return $@"SELECT * 
                        FROM (
                        SELECT 
						DENSE_RANK() OVER (ORDER BY Interactions DESC, a.Id) AS RowNumber, a.Id, 
		                a.Name, 
                        a.Description,
		                a.Connection, 
		                a.BIAssetTypeId AS AssetTypeId, 
                        t.Category,
		                t.Type,
		                t.SubType,
                        t.CardLayout,
		                t.Icon,
		                t.IconColor,
		                {TagQuery}, 
		                a.Experts,
                        t.ShowLink,
                        a.SourceSystemId, 
                        ss.Type AS SourceSystemType,
                        a.EmbedParameters,
                        CAST (CASE WHEN a.DoNotEmbed = 1 THEN 0
							WHEN t.EmbedAssets = 0 THEN 0
							WHEN lib.Id IS NULL OR lib.IsValid = 0 OR lib.HasEmbedding = 0 THEN 0
							WHEN lib.RequiresOAuthProxy = 1 AND t.OAuthProxyIds = '[]' THEN 0
                            WHEN lib.RequiresHttpCall = 1 AND t.HttpCallId = 0 THEN 0
						ELSE 1 END AS bit) AS EmbedAsset,
                        a.OAuthProxyId,
						CAST (CASE WHEN uf.AssetId IS NULL 
							THEN 0 
							ELSE 1 
						END AS bit) AS IsFavourite,
                        i.Usage,
                        ISNULL(term.Id,0) as TermId,
                        ISNULL(a.DraftAreaId,0) as DraftAreaId,
                        ISNULL(term.TermSetId,0) as TermSetId
                    FROM BIAsset a
                        INNER JOIN BIAssetType t
                                ON a.BIAssetTypeId = t.Id
                        INNER JOIN SourceSystem ss
	                                ON a.SourceSystemId = ss.Id
                        LEFT JOIN AssetLibrary lib
						            ON t.Id = lib.Id
			            LEFT JOIN UserFavourites uf
				            ON a.Id = uf.AssetId
				            AND uf.[User] = '" + EscapeLiteral(userId) + @"'
                        LEFT JOIN TermBIAsset termBIAsset
			                ON a.Id = termBIAsset.BIAsset_Id
                        LEFT JOIN DraftArea da 
                            ON a.DraftAreaId = da.Id
			            Left Join Term term
			                ON termBIAsset.Term_Id = term.Id
                        OUTER APPLY 
                        (  
	                        SELECT at.AssetId AS assetId,
                                    at.Interactions AS interactions,
			                        at.UniqueInteractions AS uniqueInteractions,
			                        at.YearMonthId AS yearMonthId
	                        FROM  AssetUsage at
		                        where at.AssetId = a.Id and 
                                at.YearMonthId > (SELECT (LEFT(CONVERT(varchar,(select DATEADD(MM,-24,GetDate())),112),6)))
	                        ORDER BY at.YearMonthId asc
	                        FOR JSON AUTO  
                        ) i (Usage)
                        OUTER APPLY 
                        (  
                            SELECT SUM(Interactions)
                            FROM dbo.AssetUsage 
                            WHERE AssetId = a.Id AND Interactions > 0 
                        ) j (Interactions)
                        INNER JOIN (" + allowedAssetIds + @") allowedAssets
                            ON a.Id = allowedAssets.Id AND j.Interactions > 0) a ";
        }

        /// <summary>
        /// Returns allowed assets that have at least one usage row with positive interactions,
        /// ranked by their latest Recency value. Ties are broken by a.Id, as in GetPopular.
        /// </summary>
        internal static string GetRecent(string userId, string allowedAssetIds)
        {
            // The j apply takes MAX(Recency) over usage rows with Interactions > 0. It yields NULL
            // when there are none, and the join's j.Recency IS NOT NULL then drops the asset.
            // Recency is returned as a column alongside RowNumber, so callers can see the value
            // each rank was based on. RowNumber is 1 for the asset with the highest Recency.
            return $@"
                 SELECT * 
                 FROM (
                 SELECT 
					DENSE_RANK() OVER (ORDER BY Recency DESC, a.Id) AS RowNumber, 
                        a.Id,
		                a.Name, 
                        a.Description,
		                a.Connection, 
		                a.BIAssetTypeId AS AssetTypeId, 
                        t.Category,
		                t.Type,
		                t.SubType,
                        t.CardLayout,
		                t.Icon,
		                t.IconColor,
		                {TagQuery}, 
		                a.Experts,
                        t.ShowLink,
                        a.SourceSystemId, 
                        ss.Type AS SourceSystemType,
                        a.EmbedParameters,
                        CAST (CASE WHEN a.DoNotEmbed = 1 THEN 0
							WHEN t.EmbedAssets = 0 THEN 0
							WHEN lib.Id IS NULL OR lib.IsValid = 0 OR lib.HasEmbedding = 0 THEN 0
							WHEN lib.RequiresOAuthProxy = 1 AND t.OAuthProxyIds = '[]' THEN 0
                            WHEN lib.RequiresHttpCall = 1 AND t.HttpCallId = 0 THEN 0
						ELSE 1 END AS bit) AS EmbedAsset,
                        a.OAuthProxyId,
						CAST (CASE WHEN uf.AssetId IS NULL 
							THEN 0 
							ELSE 1 
						END AS bit) AS IsFavourite,
                        i.Usage, 
                        j.Recency,
                        ISNULL(term.Id,0) as TermId,
                        ISNULL(a.DraftAreaId,0) as DraftAreaId,
                        ISNULL(term.TermSetId,0) as TermSetId
                FROM BIAsset a
                        INNER JOIN BIAssetType t
                                ON a.BIAssetTypeId = t.Id
                        INNER JOIN SourceSystem ss
	                                ON a.SourceSystemId = ss.Id
                        LEFT JOIN AssetLibrary lib
						            ON t.Id = lib.Id
			            LEFT JOIN UserFavourites uf
				            ON a.Id = uf.AssetId
				            AND uf.[User] = '" + EscapeLiteral(userId) + @"'
                        LEFT JOIN TermBIAsset termBIAsset
						    ON a.Id = termBIAsset.BIAsset_Id
                        LEFT JOIN DraftArea da 
                            ON a.DraftAreaId = da.Id
			            Left Join Term term
						    ON termBIAsset.Term_Id = term.Id
                        OUTER APPLY 
                        (  
	                        SELECT at.AssetId AS assetId,
                                    at.Interactions AS interactions,
			                        at.UniqueInteractions AS uniqueInteractions,
			                        at.YearMonthId AS yearMonthId
	                        FROM  AssetUsage at
		                        where at.AssetId = a.Id and 
                                at.YearMonthId > (SELECT (LEFT(CONVERT(varchar,(select DATEADD(MM,-24,GetDate())),112),6)))
	                        ORDER BY at.YearMonthId asc
	                        FOR JSON AUTO  
                        ) i (Usage)
                        Outer apply
                        (
                            (SELECT MAX(Recency)
                             FROM AssetUsage au
                             WHERE au.AssetId = a.Id and au.Interactions > 0)
                        ) j(Recency)
                    INNER JOIN (" + allowedAssetIds + @") allowedAssets
                    ON a.Id = allowedAssets.Id and j.Recency IS NOT NULL) a ";
        }

        /// <summary>
        /// Takes no user or allowed-id input and returns one row per BIAsset that has a matching
        /// SourceSystem row. Each row carries the asset's raw Terms column and the same 24-month
        /// Usage JSON as the list queries.
        /// </summary>
        internal static string GetAssetSummary()
        {
            // The INNER JOIN to SourceSystem removes assets whose SourceSystemId has no match.
            // OUTER APPLY keeps assets with no usage in the window, and their Usage is NULL.
            return @"SELECT a.Id AS AssetId, 
		                a.Name,  
		                a.BIAssetTypeId AS AssetTypeId, 
		                a.Terms, 
                        a.SourceSystemId, 
                        ss.Type AS SourceSystemType,
                        i.Usage
                FROM BIAsset a
                        INNER JOIN SourceSystem ss
	                          ON a.SourceSystemId = ss.Id
                OUTER APPLY
                (
                    SELECT at.AssetId AS assetId,
                            at.Interactions AS interactions,
                            at.UniqueInteractions AS uniqueInteractions,
                            at.YearMonthId AS yearMonthId
                    FROM  AssetUsage at
                        where at.AssetId = a.Id AND 
                        at.YearMonthId > (SELECT(LEFT(CONVERT(varchar, (select DATEADD(MM, -24, GetDate())), 112), 6)))
	                ORDER BY at.YearMonthId asc
                    FOR JSON AUTO
                ) i(Usage)";
        }

        /// <summary>
        /// biAssetId is an int, so its interpolated text is always a plain number. If no BIAsset
        /// has that id, the derived table is empty and the query returns no rows.
        /// </summary>
        internal static string GetAuthorizedAudience(int biAssetId)
        {
            // Every join is a LEFT JOIN from the single-asset derived table, so an asset with no
            // terms still gives one row: TermSetId 0, TermId 0, Audiences 'All', and empty names.
            // A term with no TermAudience row also reports 'All', and a term with several audience
            // rows gives one row per audience. The casts to NVARCHAR(50) cut longer text to 50
            // characters. DISTINCT merges rows that are identical after the casts. ORDER BY
            // TermSetId uses the CASE alias, so rows with no term set sort first as 0.
            return $@"SELECT DISTINCT biAsset.BIAsset_Id as BIAssetId,
                            CASE WHEN t.TermSetId IS NULL 
							THEN 0 
							else
							t.TermSetId
						    END AS TermSetId,
						    CASE WHEN t.Id IS NULL 
							THEN 0 
							else
							t.Id
						END AS TermId,
                      COALESCE(CAST(ta.Audiences AS NVARCHAR(50)),'All') Audiences,
                      COALESCE(CAST(t.DisplayName AS NVARCHAR(50)),'') TermName,
					  COALESCE(CAST(ts.DisplayName AS NVARCHAR(50)),'') TermSetName
	                  FROM (SELECT Id AS BIAsset_Id FROM BIAsset WHERE Id = {biAssetId}) biAsset  
                      LEFT JOIN TermBIAsset tbia on tbia.BIAsset_Id=biAsset.BIAsset_Id
                      LEFT JOIN Term t ON tbia.Term_Id = t.Id
                      LEFT JOIN TermAudience ta on t.Id = ta.TermId
                      LEFT JOIN TermSet ts on ts.Id = t.TermSetId
                      ORDER BY TermSetId";
        }
        #endregion
    }
}
