/*
 * Holds raw SQL Server statements for full-text search on dbo.SearchResult: one status query and
 * three setup commands. CreateCatalog must run before CreateIndex, because the index is placed in
 * SearchResultCatalog. EnableIndex needs the index to exist.
 */
namespace BiPortal.Classes.Search
{
    public class SearchCommands
    {
        /// <summary>
        /// Returns one row with: whether full-text is installed; whether the catalog and the index
        /// exist; the index activity and tracking flags as text; the population state mapped from
        /// its numeric code to a message; and item and failure counts, with COALESCE turning a null
        /// property into 0.
        /// </summary>
        internal static string CheckSearchStatus = @"
             SELECT CAST(FULLTEXTSERVICEPROPERTY('IsFullTextInstalled') AS BIT) AS FtsStatus
	            ,CASE (SELECT COUNT(*) FROM sys.fulltext_catalogs WHERE [name] = 'SearchResultCatalog') WHEN 0 THEN CAST(0 AS BIT) ELSE CAST(1 AS BIT) END AS FtcStatus
	            ,CASE (SELECT COUNT(*) FROM sys.fulltext_indexes WHERE OBJECT_NAME(object_id) = 'SearchResult') WHEN 0 THEN CAST(0 AS BIT) ELSE CAST(1 AS BIT) END AS FtiStatus
	            ,CASE (SELECT OBJECTPROPERTYEX(OBJECT_ID(N'dbo.SearchResult'), 'TableHasActiveFulltextIndex')) WHEN 0 THEN CAST(0 AS BIT) ELSE CAST(1 AS BIT) END AS FtiEnabled	
	            ,CASE (SELECT OBJECTPROPERTYEX(OBJECT_ID(N'dbo.SearchResult'), 'TableFullTextChangeTrackingOn')) WHEN 0 THEN 'No' ELSE 'Yes' END AS ChangeTrackingOn
	            ,CASE (SELECT OBJECTPROPERTYEX(OBJECT_ID(N'dbo.SearchResult'), 'TableFullTextBackgroundUpdateIndexOn')) WHEN 0 THEN 'No' ELSE 'Yes' END AS BackgroundUpdateIndexOn
	            ,CASE (SELECT OBJECTPROPERTYEX(OBJECT_ID(N'dbo.SearchResult'), 'TableFulltextPopulateStatus')) 
		                WHEN 0 THEN 'Idle'
		                WHEN 1 THEN 'Full population is in progress'
		                WHEN 2 THEN 'Incremental population is in progress'
		                WHEN 3 THEN 'Propagation of tracked changes is in progress'
		                WHEN 4 THEN 'Background update index is in progress, such as autochange tracking'
		                WHEN 5 THEN 'Full-text indexing is throttled or paused'
		                WHEN 6 THEN 'An error has occurred. Examine the SQL FTI crawl log for details'
	                END AS PopulateStatus
	            ,COALESCE(OBJECTPROPERTYEX(OBJECT_ID(N'dbo.SearchResult'), 'TableFulltextItemCount'), 0) AS ItemCount
	            ,COALESCE(OBJECTPROPERTYEX(OBJECT_ID(N'dbo.SearchResult'), 'TableFulltextFailCount'), 0) AS FailCount
        ";

        /// <summary>
        /// The IF NOT EXISTS guard lets this run repeatedly; the catalog ignores accents when
        /// matching.
        /// </summary>
        internal static string CreateCatalog = @"
                IF NOT EXISTS (SELECT 1 FROM sys.fulltext_catalogs WHERE [name] = 'SearchResultCatalog')
                BEGIN
	                CREATE FULLTEXT CATALOG [SearchResultCatalog] WITH ACCENT_SENSITIVITY = OFF
                END";

        /// <summary>
        /// Indexes only the Data column and uses the table's primary key index as the unique key;
        /// the guard makes reruns do nothing.
        /// </summary>
        internal static string CreateIndex = @"
                IF NOT EXISTS (SELECT 1 FROM sys.fulltext_indexes WHERE OBJECT_NAME(object_id) = 'SearchResult')
                BEGIN
	                CREATE FULLTEXT INDEX ON dbo.SearchResult([Data])
                    KEY INDEX [PK_dbo.SearchResult]
                    ON SearchResultCatalog
                END";

        /// <summary>
        /// Has no existence check, so it only succeeds after CreateIndex has run.
        /// </summary>
        internal static string EnableIndex = @"ALTER FULLTEXT INDEX ON dbo.SearchResult ENABLE";
    }
}
