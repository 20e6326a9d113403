/*
 * Builds SQL text that returns the Id of each BI asset a user may see, given the user's audience
 * object IDs. Both methods apply one access rule. An asset's terms are grouped by term set. A term
 * passes when it has no audiences or when one of its audiences is in the supplied list. A term set
 * passes when any of its terms passes. The asset is kept only when every one of its term sets
 * passes. The published query also limits assets to those tagged with a term returned by
 * TermAndChildTerms for the navigation term, while the draft query covers unpublished assets.
 */
using System.Collections.Generic;
using System.Linq;

namespace BiPortal.Classes.Queries
{
    public class AllowedTermsBuilder
    {
        /// <summary>
        /// Returns SQL with three string.Format slots: {0} is navTerm passed to TermAndChildTerms,
        /// {1} is the optional asset filter appended to the BIAsset join, and {2} is the VALUES row
        /// list. Example: an asset has term set A (T1 needs audience X, T2 needs Y) and term set B
        /// (T3 has no audiences). Queried for X, A and B both have UserSatisfyAccess 1, so COUNT 2
        /// &lt;= 2 keeps the asset; queried for Z, A gets 0 and 2 &lt;= 1 drops it.
        /// </summary>
        internal static string AllowedPublishedBIAsset(List<string> objectIds, int navTerm, int biAssetId)
        {
            // Each ID becomes a one-column row like ('abc'), with single quotes doubled and null
            // turned into an empty string; the rows are joined by commas and the trailing comma is
            // trimmed. A null list makes Select throw.
            var cleanIds = string.Concat(objectIds.Select(i => "('" + (i ?? string.Empty).Replace("'", "''") + "')," )).TrimEnd(new char[] { ',' });
            // VALUES needs at least one row, so an empty ID list gets one fixed literal row to
            // keep the SQL valid.
            if (cleanIds.Length == 0)
                cleanIds = "('00000000-0000-0000-0000-000000000000')";

            // Zero means no single-asset restriction; any other value narrows the BIAsset join to
            // that Id.
            var biAssetFilter = biAssetId == 0
                ? string.Empty
                : string.Format("and termBIAsset.BIAsset_Id={0}", biAssetId);

            // The inner join on filtered keeps every term row of an asset that has at least one
            // navigation term, so access is checked against all of the asset's terms, not only the
            // navigation ones. HAVING compares the number of term sets with the number whose
            // UserSatisfyAccess is above zero.
            return string.Format(
                @"SELECT tResult2.BIAsset_Id as Id 
                       FROM(
                    SELECT tResult.BIAsset_Id, tResult.TermSetId,
                    SUM(CASE WHEN tResult.UserTermIDs IS NOT NULL OR tResult.NumberOfAudiencesRequired = 0 THEN 1 ELSE 0 END) AS UserSatisfyAccess
                           FROM 
                           (SELECT * ,tUser.Id AS UserTermIDs
                                    FROM --master table
                                        (SELECT termBIAsset.BIAsset_Id, t.TermSetId, t.Id AS TermId  
                                            ,SUM (CASE WHEN ta.Audiences IS NULL THEN 0 ELSE 1 END) as NumberOfAudiencesRequired
                                        FROM TermBIAsset termBIAsset

                                            INNER JOIN (SELECT * FROM TermBIAsset WHERE Term_Id IN (SELECT Id FROM TermAndChildTerms({0}))) filtered ON termBIAsset.BIAsset_Id = filtered.BIAsset_Id
                                            INNER JOIN BIAsset biAsset on termBIAsset.BIAsset_Id=biAsset.Id AND biAsset.IsPublished=1 {1}
                                            INNER JOIN Term t ON termBIAsset.Term_Id = t.Id
                                            LEFT JOIN TermAudience ta on t.Id = ta.TermId
                                        GROUP BY termBIAsset.BIAsset_Id, t.TermSetId, t.Id ) tMaster
                                        LEFT JOIN
                                        --user table
                                        (SELECT DISTINCT t.Id  
                                            FROM
                                            (SELECT *
                                            FROM TermAudience ta
                                            INNER JOIN
                                                (
                                                    SELECT ObjectId 
				                                FROM(values {2})
				                                ObjectIds(ObjectId)
                                                ) tListofAudiences ON tListofAudiences.ObjectId=ta.Audiences
                                            ) tUser INNER JOIN Term t ON tUser.TermId = t.Id
                                        ) tUser ON tUser.Id = tMaster.TermId
                                    ) tResult
                                    GROUP BY tResult.BIAsset_Id, tResult.TermSetId
                                  )tResult2
                GROUP BY tResult2.BIAsset_Id
                HAVING COUNT(1) <= SUM(CASE WHEN tResult2.UserSatisfyAccess>0 THEN 1 ELSE 0 END)"
                , navTerm, biAssetFilter, cleanIds);
        }

        /// <summary>
        /// Applies the same access rule to assets with IsPublished = 0, without the navigation-term
        /// filter; a biAssetId of zero covers all drafts. The asset is the driving table and the
        /// term joins are LEFT joins. A draft with no terms therefore yields one row with a null
        /// term set and zero required audiences, which counts as satisfied, so such a draft is
        /// always returned.
        /// </summary>
        internal static string AllowedDraftBIAsset(List<string> objectIds, int biAssetId)
        {
            var cleanIds = string.Concat(objectIds.Select(i => "('" + (i ?? string.Empty).Replace("'", "''") + "'),")).TrimEnd(new char[] { ',' });
            if (cleanIds.Length == 0)
                cleanIds = "('00000000-0000-0000-0000-000000000000')";
            // The SQL is assembled by concatenation rather than string.Format: biAssetId goes into
            // the inner BIAsset filter and cleanIds into the VALUES clause.
            return @"SELECT tResult2.BIAsset_Id as Id 
                    FROM(
                            SELECT tResult.BIAsset_Id, tResult.TermSetId,
                            SUM(CASE WHEN tResult.UserTermIDs IS NOT NULL OR tResult.NumberOfAudiencesRequired = 0 THEN 1 ELSE 0 END) AS UserSatisfyAccess
                                   FROM
                                   (  SELECT * ,tUser.Id AS UserTermIDs
                                            FROM --master table for draft
                                                (SELECT biAsset.Id AS BIAsset_Id, t.TermSetId, t.Id AS TermId   
                                                    ,SUM (CASE WHEN ta.Audiences IS NULL THEN 0 ELSE 1 END) as NumberOfAudiencesRequired
                                                FROM (SELECT * FROM BIAsset WHERE IsPublished = 0" + (biAssetId == 0 ? string.Empty : " AND Id=" + biAssetId) + @") biAsset 
                                                    LEFT JOIN TermBIAsset termBIAsset on termBIAsset.BIAsset_Id=biAsset.Id 
                                                    LEFT JOIN Term t ON termBIAsset.Term_Id = t.Id
                                                    LEFT JOIN TermAudience ta on t.Id = ta.TermId
                                                GROUP BY biAsset.Id, t.TermSetId, t.Id ) tMaster
                                                LEFT JOIN
                                                --user table
                                                (SELECT DISTINCT t.Id  
                                                    FROM
                                                    (SELECT *
                                                    FROM TermAudience ta
                                                    INNER JOIN
                                                        (
                                                            SELECT ObjectId 
					                                            FROM(values " + cleanIds + @")
					                                            ObjectIds(ObjectId)
                                                        ) tListofAudiences ON tListofAudiences.ObjectId=ta.Audiences
                                                    ) tUser INNER JOIN Term t ON tUser.TermId = t.Id
                                                ) tUser ON tUser.Id = tMaster.TermId
                                            ) tResult
                                            GROUP BY tResult.BIAsset_Id, tResult.TermSetId
                                          )tResult2
                    GROUP BY tResult2.BIAsset_Id
                    HAVING COUNT(1) <= SUM(CASE WHEN tResult2.UserSatisfyAccess>0 THEN 1 ELSE 0 END)";
        }
    }
}
