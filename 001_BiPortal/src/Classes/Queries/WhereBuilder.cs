/*
 * Turns filter key/value pairs into SQL conditions on a row alias a and collects the SqlParameter
 * objects those conditions reference. The constructor dispatches each pair by its lowercased key
 * to a setup method. That method appends parameters to SqlParams and usually a condition to
 * Clauses. Combined then joins the conditions with AND. The SQL built from Combined must be run
 * with every parameter in SqlParams, because the clause text refers to them by name.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BiPortal.Classes.Queries
{
    internal class WhereBuilder
    {
        /// <summary>
        /// Contains a parameter for every handled pair, including search, which adds no clause.
        /// </summary>
        internal List<SqlParameter> SqlParams { get; private set; }
        private List<string> Clauses { get; set; }
        internal string Combined
        {
            get
            {
                // Aggregate with no seed throws on an empty sequence, so no filters returns an
                // empty string instead.
                if (Clauses.Count > 0)
                {
                    // Folds left: clauses x, y, z become "x AND y AND z", in the order the pairs
                    // were given.
                    return Clauses.Aggregate((expressionA, expressionB) =>
                        $@"
                            {expressionA}
                            AND
                            {expressionB}
                        ");
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        internal WhereBuilder(IEnumerable<KeyValuePair<string, string>> keyValuePairs)
        {
            SqlParams = new List<SqlParameter>();
            Clauses = new List<string>();

            // Pairs are handled in sequence, so a pair that fails validation stops construction at
            // that point.
            foreach (var pair in keyValuePairs)
                SetupParamAndClause(pair);
        }

        private void SetupParamAndClause(KeyValuePair<string, string> pair)
        {
            // Matching ignores case, so "SourceSystem" and "SOURCESYSTEM" both reach the same
            // branch; keys with no case are skipped without error.
            switch (pair.Key.ToLowerInvariant())
            {
                case "sourcesystem":
                    SetupSourceSystemParam(pair);
                    break;
                case "category":
                    SetupCategoryParam(pair);
                    break;
                case "type":
                    SetupTypeParams(pair);
                    break;
                // Both keys share one handler, which uses the key itself as the JSON column name
                // (a.experts or a.tags).
                case "experts":
                case "tags":
                    StringJsonArrayParams(pair);
                    break;
                case "search":
                    SetupSearchString(pair);
                    break;
                case "draftareas":
                    SetupDrafAreasParams(pair);
                    break;
                // The value is appended as clause text as given, with no parameter.
                case "whereby":
                    AddRawValue(pair);
                    break;
            }
        }

        private void AddRawValue(KeyValuePair<string, string> pair)
        {
            Clauses.Add(pair.Value);
        }

        private void SetupSourceSystemParam(KeyValuePair<string, string> pair)
        {
            // The parse only validates; a value such as "abc" throws before any parameter or
            // clause is added.
            var parsed = int.TryParse(pair.Value, out int ssValue);

            if (!parsed)
                throw new Exception("The provided SourceSystemId is invalid.");

            var sParam = QueryHelpers.GetSqlParam(pair);

            SqlParams.Add(sParam);
            Clauses.Add($"a.SourceSystemId = {sParam.ParameterName}");
        }

        /// <summary>
        /// Registers the parameter without a clause, so the surrounding query must refer to it
        /// directly.
        /// </summary>
        private void SetupSearchString(KeyValuePair<string, string> pair)
        {
            var sParam = QueryHelpers.GetSqlParam(pair);

            SqlParams.Add(sParam);
        }

        private void SetupCategoryParam(KeyValuePair<string, string> pair)
        {
            var sParam = QueryHelpers.GetSqlParam(pair);

            SqlParams.Add(sParam);
            Clauses.Add($"a.Category = {sParam.ParameterName}");
        }

        private void SetupTypeParams(KeyValuePair<string, string> pair)
        {
            var sqlParams = QueryHelpers.GetSqlParamList<int>(pair);
            SqlParams.AddRange(sqlParams);

            // With parameters named p1 and p2, the clause reads "a.AssetTypeId IN (p1,p2)".
            var paramNames = string.Join(",", sqlParams.Select(x => x.ParameterName));

            Clauses.Add($"a.AssetTypeId IN ({paramNames})");
        }

        private void SetupDrafAreasParams(KeyValuePair<string, string> pair)
        {
            var sqlParams = QueryHelpers.GetSqlParamList<int>(pair);
            SqlParams.AddRange(sqlParams);

            var paramNames = string.Join(",", sqlParams.Select(x => x.ParameterName));

            Clauses.Add($"a.DraftAreaId IN ({paramNames})");
        }

        private void StringJsonArrayParams(KeyValuePair<string, string> pair)
        {
            var sqlParams = QueryHelpers.GetSqlParamList(pair);
            SqlParams.AddRange(sqlParams);

            Clauses.Add(MakeJsonArrayClause(pair.Key, sqlParams));
        }

        private void NestedStringJsonArrayParams(KeyValuePair<string, string> pair, string path)
        {
            var sqlParams = QueryHelpers.GetSqlParamList<string>(pair);
            SqlParams.AddRange(sqlParams);

            Clauses.Add(MakeNestedJsonArrayClause(pair.Key, path, sqlParams));
        }

        /// <summary>
        /// Matches when at least one element of the JSON array column equals any of the given
        /// values.
        /// </summary>
        private string MakeJsonArrayClause(string key, List<SqlParameter> sqlParams)
        {
            var paramNames = string.Join(",", sqlParams.Select(x => x.ParameterName));

            return $@"
                    (
                        SELECT COUNT(value)
                        FROM OPENJSON(a.{key}, '$')
                        WHERE value IN ({paramNames})
                    ) > 0
                ";
        }

        /// <summary>
        /// Expands each element of the column's JSON array, then the array found at path inside it,
        /// and matches when any inner value equals a parameter.
        /// </summary>
        private string MakeNestedJsonArrayClause(string key, string path, List<SqlParameter> sqlParams)
        {
            var paramNames = string.Join(",", sqlParams.Select(x => x.ParameterName));

            return $@"
                    (
                        SELECT COUNT(*)
                        FROM OPENJSON(JSON_QUERY(a.{key}, '$')) as x
                        CROSS APPLY OPENJSON(x.[value], '$.{path}') AS y
                        WHERE y.[VALUE] IN({paramNames})
                    ) > 0
                ";
        }
    }
}
