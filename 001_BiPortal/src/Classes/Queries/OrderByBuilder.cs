/*
 * Builds the ORDER BY expression list and sort direction for an asset query from request pairs.
 * The constructor walks the pairs in order: viewType pairs add a named sort and set Direction, and
 * orderby pairs add raw text. AssetSqlQuery.OrderBy then writes Combined followed by Direction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;

namespace BiPortal.Classes.Queries
{
    public class OrderByBuilder
    {
        internal string Combined
        {
            get
            {
                if (OrderBys.Count > 0)
                {
                    // Expressions are joined with commas, so the single Direction written after
                    // them applies only to the last one; earlier ones use SQL Server's default
                    // ascending order.
                    return OrderBys.Aggregate(
                        (expressionA, expressionB) => $@"{expressionA}, {expressionB}"
                    );
                }
                else
                {
                    return string.Empty;
                }
            }
        }
        internal List<SqlParameter> SqlParams { get; private set; }
        private List<string> OrderBys { get; set; }
        internal string Direction { get; set; }

        /// <summary>
        /// direction is the fallback, which is DESC from the parameterless OrderBy; a later
        /// viewType pair replaces it.
        /// </summary>
        internal OrderByBuilder(IEnumerable<KeyValuePair<string, string>> keyValuePairs, string direction)
        {
            SqlParams = new List<SqlParameter>();
            OrderBys = new List<string>();
            Direction = direction;
            foreach (KeyValuePair<string, string> pair in keyValuePairs)
                SetupParamAndClause(pair);
        }

        private void SetupParamAndClause(KeyValuePair<string, string> pair)
        {
            switch (pair.Key.ToLowerInvariant())
            {
                case "viewtype":
                    CreateViewTypeOrderBy(pair);
                    break;
                case "orderby":
                    AddRawValue(pair);
                    break;
            }
        }

        private void AddRawValue(KeyValuePair<string, string> pair)
        {
            OrderBys.Add(pair.Value);
        }

        private void CreateViewTypeOrderBy(KeyValuePair<string, string> pair)
        {
            switch (pair.Value.ToLowerInvariant())
            {
                case "alphabetical":
                    OrderBys.Add("a.Name");
                    Direction = "ASC";
                    break;
                // Interactions and Recency are columns created by JoinBuilder's OUTER APPLY for
                // the same view type, so both builders must receive the same pairs.
                case "popular":
                    OrderBys.Add("Interactions");
                    Direction = "DESC";
                    break;
                case "recency":
                    OrderBys.Add("Recency");
                    Direction = "DESC";
                    break;
                }
        }
    }
}
