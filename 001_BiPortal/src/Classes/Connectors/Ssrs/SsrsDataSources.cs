/*
 * Reads data source extensions and connection strings returned by the report server. IsValid
 * accepts only SQL and OLEDB-MD, and IsCube marks OLEDB-MD. GetConStringValue splits a
 * "key=value;" string into a dictionary and matches keys case-insensitively against a lowercase
 * key, returning an empty string when the key is absent.
 */
using System.Linq;

namespace BiPortal.Classes.Connectors.Ssrs
{
    internal class SsrsDataSources
    {
        internal const string Ssas = "OLEDB-MD";
        internal const string MsSql = "SQL";

        internal static bool IsValid(string extension)
        {
            return extension == Ssas || extension == MsSql;
        }

        internal static bool IsCube(string extension)
        {
            return extension == Ssas;
        }

        internal static string GetConStringValue(string connectString, string key, string backupKey)
        {
            // The backup key is tried only when the first lookup returns an empty string.
            var value = GetConStringValue(connectString, key);

            if (value == string.Empty)
            {
                value = GetConStringValue(connectString, backupKey);
            }

            return value;
        }

        internal static string GetConStringValue(string connectString, string key)
        {
            var trimmed = connectString.Trim();

            trimmed = trimmed.TrimEnd(';');

            // For example, " Data Source=srv; Initial Catalog=Sales;" becomes {"Data
            // Source":"srv","Initial Catalog":"Sales"}. Keys that repeat exactly make ToDictionary
            // throw.
            var data = trimmed.Split(';')
                .ToList()
                .Select(x => x.Split('='))
                .ToDictionary(x => x[0].Trim(), x => x[1].Trim());

            // Only the stored key is lowercased, so callers must pass the key in lowercase.
            var foundItem = data.FirstOrDefault(x => x.Key.ToLower() == key);

            if (foundItem.Key != null)
            {
                return foundItem.Value;
            }

            return string.Empty;
        }
    }
}
