/*
 * Turns request key/value pairs into SQL join clauses for an asset query whose main table is
 * aliased a. The constructor walks every pair once, collecting join text and any parameters.
 * AssetSqlQuery.JoinBy then appends Combined and copies SqlParams.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;

namespace BiPortal.Classes.Queries
{
    public class JoinBuilder
    {
        internal string Combined
        {
            get
            {
                if (Joins.Count > 0)
                {
                    // Joins are stacked one per line in the order their pairs arrived. An empty
                    // list yields an empty string, which JoinBy treats as no join.
                    return Joins.Aggregate(
                        (expressionA, expressionB) => $@"
                            {expressionA}
                            {expressionB}
                        "
                    );
                }
                else
                {
                    return string.Empty;
                }
            }
        }
        internal List<SqlParameter> SqlParams { get; private set; }
        private List<string> Joins { get; set; }


        internal JoinBuilder(IEnumerable<KeyValuePair<string, string>> keyValuePairs)
        {
            SqlParams = new List<SqlParameter>();
            Joins = new List<string>();
            foreach (KeyValuePair<string, string> pair in keyValuePairs)
                SetupParamAndClause(pair);
        }

        private void SetupParamAndClause(KeyValuePair<string, string> pair)
        {
            // Keys match case-insensitively; other keys are ignored here and left to the other
            // builders.
            switch (pair.Key.ToLowerInvariant())
            {
                case "terms":
                    CreateTermsJoin(pair);
                    break;
                case "viewtype":
                    CreateViewTypeJoin(pair);
                    break;
                // Raw join text comes only from pairs that AssetSqlQuery adds itself, because its
                // constructor strips joinby, whereby and orderby from incoming pairs.
                case "joinby":
                    AddRawValue(pair);
                    break;
            }
        }

        private void AddRawValue(KeyValuePair<string, string> pair)
        {
            Joins.Add(pair.Value);
        }

        private void CreateTermsJoin(KeyValuePair<string, string> pair)
        {
            List<SqlParameter> sqlParams = QueryHelpers.GetSqlParamList<string>(pair);

            SqlParams.AddRange(sqlParams);

            // String.Join renders each SqlParameter by its name. For example, a terms value of
            // ["4","9"] puts @terms0,@terms1 inside IN, and the values are passed separately.
            string termsSqlParameters = String.Join(",",
                    sqlParams.Select(item => item)
                ).TrimEnd(',');

            Joins.Add(@"
                        INNER JOIN (
								SELECT DISTINCT BIAsset_Id
								FROM TermBIAsset termBIAsset
								WHERE termBIAsset.Term_Id IN (" + termsSqlParameters + @")) termSlicer
								ON termSlicer.BIAsset_Id = a.Id");
        }

        private void CreateViewTypeJoin(KeyValuePair<string, string> pair)
        {
            switch (pair.Value.ToLowerInvariant())
            {
                case "popular":
                    // The OUTER APPLY exposes the summed count as Interactions, the column
                    // OrderByBuilder sorts by for popular. Any other view type adds no join.
                    Joins.Add("OUTER APPLY(SELECT SUM(Interactions) FROM dbo.AssetUsage WHERE AssetId = a.Id) j(Interactions)");
                    break;
                case "recency":
                    Joins.Add("OUTER APPLY (SELECT MAX(Recency) FROM AssetUsage WHERE AssetId = a.Id) j(Recency)");
                    break;
                }
        }
    }
}
