/*
 * Helpers for records tied to a source system: one stamps the default source system id 1 on
 * records, and the other narrows a DbSet using the request's "sourceSystem" query value.
 */
using BiPortal.Classes.Utils;
using BiPortal.Models.Entities;
using System.Collections.Generic;
using System.Linq;

namespace BiPortal.Models.Extensions
{
    public static class ISourcedRecordExtensions
    {
        public static IEnumerable<T> WithDefaultSourceSystem<T>(this IEnumerable<T> sourcedRecords) where T : Interfaces.ISourcedRecord
        {
            // Select is deferred, so the id is set only when the result is enumerated, and again
            // on every enumeration.
            return sourcedRecords.Select(rec =>
            {
                //sourceSystemId of 1 = internal db
                rec.SourceSystemId = 1;
                return rec;
            });
        }

        public static IQueryable<T> ApplyRequestFilters<T>(this System.Data.Entity.DbSet<T> dbSet, System.Net.Http.HttpRequestMessage request) where T : class, Interfaces.ISourcedRecord
        {
            int sourceSystemId = 1;

            // The filter applies only on non-standard nodes and only when the value parses as an
            // int. For example, ?sourceSystem=3 keeps rows with SourceSystemId 3. A missing or
            // non-numeric value returns the DbSet unfiltered, not filtered to 1.
            if (!NodeConfiguration.IsStandard && request.TryGetQueryValue("sourceSystem", out string applySourceSystem) && int.TryParse(applySourceSystem, out sourceSystemId))
            {
                // If the entities have a 'sourceSystemId' then this is a wildcard we can apply to all 'IQueryable<T>' instances
                return dbSet.Where(val => val.SourceSystemId == sourceSystemId);
            }

            return dbSet;
        }
    }
}
