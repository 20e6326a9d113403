/*
 * Deletes asset-usage rows older than a retention period held in the SystemInstance row named
 * KeepAssetUsage, whose value is "years.months". The cut-off month is turned into a yyyyMM integer
 * so it can be compared directly with each row's YearMonthId.
 */
using System;
using System.Linq;
using BiPortal.Models;

namespace BiPortal.Classes.Utils
{
    public class AssetUsageDetails
    {
        public static void ClearAssetUsage()
        {
            using (var context = new BiPortalDbContext())
            {
                // Get the amount of time to keep asset usage in months.
                string[] keepMonthsAndYears = context.SystemInstance.FirstOrDefault(m => m.Name == "KeepAssetUsage").Value.ToString().Split('.');
                // The setting must be an integer, a dot and an integer, e.g. "1.6". A missing row,
                // a missing dot or a non-numeric part makes this method throw.
                int years = int.Parse(keepMonthsAndYears[0]);
                int months = int.Parse(keepMonthsAndYears[1]);
                // "1.6" gives 1*12+6 = 18, so the cut-off is 18 months before now.
                DateTimeOffset cutDownDateTime = DateTimeOffset.Now.AddMonths(-Convert.ToInt16(years * 12 + months));
                // The month is zero-padded to two digits, so month 7 becomes "07" and the joined
                // digits order chronologically as integers.
                int cutDownYearMonthValue = Convert.ToInt32($"{cutDownDateTime.Year}{cutDownDateTime.Month.ToString("d2")}");

                // The strict less-than keeps the rows of the cut-off month itself.
                context.AssetUsages.RemoveRange(context.AssetUsages.Where(x => x.YearMonthId < cutDownYearMonthValue));
                context.SaveChanges();
            }
        }
    }
}
