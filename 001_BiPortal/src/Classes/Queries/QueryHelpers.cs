/*
 * Static helpers that turn request values into SqlParameter objects, naming each one from its key
 * so builders can splice the names into SQL text.
 */
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace BiPortal.Classes.Queries
{
    internal class QueryHelpers
    {
        internal static List<SqlParameter> GetSqlParamList<T>(KeyValuePair<string, string> pair)
        {
            List<SqlParameter> sqlParams = new List<SqlParameter>();
            // The value must be a JSON array. For key terms with value ["4","9"], the count-based
            // suffix gives @terms0 and @terms1.
            List<T> values = JsonConvert.DeserializeObject<List<T>>(pair.Value);
            foreach (T value in values)
            {
                sqlParams.Add(new SqlParameter($"@{pair.Key}{sqlParams.Count}", value));
            }
            return sqlParams;
        }

        internal static List<SqlParameter> GetSqlParamList(KeyValuePair<string, string> pair)
        {
            var sqlParams = new List<SqlParameter>();

            // This overload parses without JSON: brackets are stripped, the text is split on
            // commas, items are trimmed and empty items are dropped. For example, "[a, b,,c]"
            // gives @key0 to @key2 holding a, b and c. Quote marks stay in the values.
            var vals = pair.Value.Replace("[", String.Empty).Replace("]", String.Empty).Split(',');
            var values = vals.Select(s => s.Trim()).Where(s => !String.IsNullOrEmpty(s));

            foreach (string value in values)
                sqlParams.Add(new SqlParameter($"@{pair.Key}{sqlParams.Count}", value));

            return sqlParams;
        }

        internal static List<SqlParameter> GetSqlParamList<T>(string key, List<T> values)
        {
            List<SqlParameter> sqlParams = new List<SqlParameter>();
            foreach (T value in values)
            {
                sqlParams.Add(new SqlParameter($"@{key}{sqlParams.Count}", value));
            }
            return sqlParams;
        }

        internal static SqlParameter GetSqlParam(KeyValuePair<string, string> pair)
        {
            // The parameter name is the key with @ prefixed, so the SQL text must use that exact
            // spelling.
            return new SqlParameter("@" + pair.Key, pair.Value);
        }

        internal static SqlParameter GetSqlParam(string key, string value)
        {
            return new SqlParameter("@" + key, value);
        }

        internal static SqlParameter GetSqlParam(string key, int value)
        {
            return new SqlParameter("@" + key, value);
        }
    }
}
