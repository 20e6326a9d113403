/*
 * Stores the EULA settings as name/value rows in SystemInstance, one row per key, and moves them
 * in and out of this DTO. GetAsync reads each key and falls back to the defaults for any missing
 * row. SetAsync and SetDefault write all keys and then save once. Enabling, disabling or reaching
 * a periodic run date flips ShowEula on every UserConfig, and that change is committed by the same
 * save.
 */
using BiPortal.Classes.Utils;
using BiPortal.Models.Entities;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Linq;
using System.Data.Entity;

namespace BiPortal.Models.DTOs
{
    public class EulaDto
    {
        /// <summary>
        /// Row names in SystemInstance; each setting is found by an exact match on Name.
        /// </summary>
        private static readonly string _keyText = "EulaText";
        private static readonly string _keyEnabled = "EulaEnabled";
        private static readonly string _keyPeriodicEnforcement = "EulaPeriodicEnforcement";
        private static readonly string _keyPeriodType = "EulaPeriodType";
        private static readonly string _keyPeriod = "EulaPeriod";
        private static readonly string _keyNextRunDate = "EulaNextRunDate";

        /// <summary>
        /// Fallbacks used for missing rows and for reset settings; the null NextRunDate default is
        /// stored as an empty string.
        /// </summary>
        private static readonly string _defaultText = "";
        private static readonly bool _defaultEnabled = false;
        private static readonly bool _defaultPeriodicEnforcement = false;
        private static readonly string _defaultPeriodType = "Months";
        private static readonly int _defaultPeriod = 6;
        private static readonly DateTimeOffset? _defaultNextRunDate = null;

        private static readonly string _months = "Months";
        private static readonly string _years = "Years";

        public string Text { get; set; }

        public bool Enabled { get; set; }

        public bool PeriodicEnforcement { get; set; }

        public string PeriodType { get; set; }

        public int Period { get; set; }

        public DateTimeOffset? NextRunDate { get; set; }

        /// <summary>
        /// Writes the six defaults synchronously, creating any missing row, then saves. Booleans go
        /// through ToString, so false is stored as "False", which bool.Parse reads back.
        /// </summary>
        internal static void SetDefault(BiPortalDbContext ctx)
        {
            AddOrUpdateSystemInstanceItem(ctx, _keyText, _defaultText);
            AddOrUpdateSystemInstanceItem(ctx, _keyEnabled, _defaultEnabled.ToString());
            AddOrUpdateSystemInstanceItem(ctx, _keyPeriodicEnforcement, _defaultPeriodicEnforcement.ToString());
            AddOrUpdateSystemInstanceItem(ctx, _keyPeriodType, _defaultPeriodType);
            AddOrUpdateSystemInstanceItem(ctx, _keyPeriod, _defaultPeriod.ToString());
            AddOrUpdateSystemInstanceItem(ctx, _keyNextRunDate, string.Empty);

            ctx.SaveChanges();
        }


        /// <summary>
        /// Changes the passed object in place, then writes all six rows. Disabling also clears
        /// PeriodicEnforcement before the periodic check, so a disable resets PeriodType to Months,
        /// Period to 6 and NextRunDate to null as well.
        /// </summary>
        internal static async Task SetAsync(BiPortalDbContext ctx, EulaDto eula)
        {
            // Read before any change so the stored Enabled value can detect an off-to-on switch;
            // staying enabled leaves every ShowEula flag untouched.
            var existing = await GetAsync(ctx);

            //when not enabled reset everything
            if (!eula.Enabled)
            {
                eula.PeriodicEnforcement = _defaultPeriodicEnforcement;
                eula.Text = _defaultText;
                SetShowEula(ctx, false);
            }

            //when being enabled show the eula for everyone
            if (eula.Enabled && !existing.Enabled)
            {
                SetShowEula(ctx, true);
            }

            //when periodic enforcement is not enabled reset the config
            if (!eula.PeriodicEnforcement)
            {
                eula.PeriodType = _defaultPeriodType;
                eula.Period = _defaultPeriod;
                eula.NextRunDate = null;
            }            

            await AddOrUpdateSystemInstanceItemAsync(ctx, _keyText, eula.Text);
            await AddOrUpdateSystemInstanceItemAsync(ctx, _keyEnabled, eula.Enabled.ToString());
            await AddOrUpdateSystemInstanceItemAsync(ctx, _keyPeriodicEnforcement, eula.PeriodicEnforcement.ToString());
            await AddOrUpdateSystemInstanceItemAsync(ctx, _keyPeriodType, eula.PeriodType);
            await AddOrUpdateSystemInstanceItemAsync(ctx, _keyPeriod, eula.Period.ToString());
            // A null date is stored as an empty string, which GetAsync maps back to null; other
            // dates round-trip through ToString and DateTimeOffset.Parse.
            await AddOrUpdateSystemInstanceItemAsync(ctx, _keyNextRunDate, eula.NextRunDate == null ? string.Empty : eula.NextRunDate.Value.ToString());

            // One save commits the SystemInstance rows and the ShowEula changes made by
            // SetShowEula.
            await ctx.SaveChangesAsync();
        }

        /// <summary>
        /// Missing rows yield defaults, and an empty date string counts as no date. A present but
        /// malformed value makes bool.Parse, int.Parse or DateTimeOffset.Parse throw.
        /// </summary>
        internal static async Task<EulaDto> GetAsync(BiPortalDbContext ctx)
        {
            var enabled = await GetSystemInstanceItemAsync(ctx, _keyEnabled);
            var text = await GetSystemInstanceItemAsync(ctx, _keyText);

            var periodicEnforcement = await GetSystemInstanceItemAsync(ctx, _keyPeriodicEnforcement);
            var periodType = await GetSystemInstanceItemAsync(ctx, _keyPeriodType);
            var period = await GetSystemInstanceItemAsync(ctx, _keyPeriod);
            var nextRunDate = await GetSystemInstanceItemAsync(ctx, _keyNextRunDate);

            var dto = new EulaDto()
            {
                Enabled = enabled == null ? _defaultEnabled : bool.Parse(enabled),
                PeriodicEnforcement = periodicEnforcement == null ? _defaultPeriodicEnforcement : bool.Parse(periodicEnforcement),
                Period = period == null ? _defaultPeriod : int.Parse(period),
                PeriodType = periodType ?? _defaultPeriodType,
                Text = text ?? _defaultText,
                NextRunDate = string.IsNullOrEmpty(nextRunDate) ? _defaultNextRunDate : DateTimeOffset.Parse(nextRunDate)
            };

            return dto;
        }

        /// <summary>
        /// Parameterless entry point carrying a display name; it passes the async work to a
        /// DatabaseTask, which supplies the context, and starts it with RunAsync.
        /// </summary>
        [DisplayName("Run periodic EULA enforcement")]
        public static void RunPeriodicEnforcement()
        {
            var task = new DatabaseTask(async (ctx) =>
            {
                await RunPeriodicEnforcementAsync(ctx);
            });

            task.RunAsync();
        }

        /// <summary>
        /// Acts only when enforcement is on and NextRunDate is set, with its date, taken in its own
        /// offset, equal to the local DateTime.Today; an earlier date does nothing. Example: Months
        /// with Period 6 moves a matching date six months ahead. Any other PeriodType keeps the
        /// date, but ShowEula is still set.
        /// </summary>
        internal static async Task RunPeriodicEnforcementAsync(BiPortalDbContext ctx)
        {
            var eula = await GetAsync(ctx);

            //quick exit if not set
            if (!eula.PeriodicEnforcement || eula.NextRunDate == null)
                return;

            //quick exit if not today
            if (eula.NextRunDate.Value.Date != DateTime.Today)
                return;

            SetShowEula(ctx, true);

            if (eula.PeriodType == _months)
                eula.NextRunDate = eula.NextRunDate.Value.AddMonths(eula.Period);
            else if (eula.PeriodType == _years)
                eula.NextRunDate = eula.NextRunDate.Value.AddYears(eula.Period);

            await AddOrUpdateSystemInstanceItemAsync(ctx, _keyNextRunDate, eula.NextRunDate.Value.ToString());
            await ctx.SaveChangesAsync();

        }

        /// <summary>
        /// Loads every UserConfig and sets its ShowEula flag without saving; the caller's
        /// SaveChanges persists it.
        /// </summary>
        internal static void SetShowEula(BiPortalDbContext ctx, bool ShowEula)
        {
            var userConfigs = ctx.UserConfigs;
            foreach (var config in userConfigs)
            {
                config.ShowEula = ShowEula;
            }
        }

        /// <summary>
        /// Returns the Value of the first row with that Name, or null when no such row exists.
        /// </summary>
        private static async Task<string> GetSystemInstanceItemAsync(BiPortalDbContext ctx, string name)
        {
            var item = await ctx.SystemInstance.FirstOrDefaultAsync(x => x.Name == name);
            if (item == null)
                return null;
            return item.Value;
        }

        /// <summary>
        /// Updates the row with that Name or adds a new one; nothing reaches the database until the
        /// caller saves. The synchronous twin below serves SetDefault.
        /// </summary>
        private static async Task AddOrUpdateSystemInstanceItemAsync(BiPortalDbContext ctx, string name, string value)
        {
            var item = await ctx.SystemInstance.FirstOrDefaultAsync(x => x.Name == name);

            if (item == null)
            {
                item = new SystemInstance() { Name = name, Value = value };
                ctx.SystemInstance.Add(item);
            }
            else
            {
                item.Value = value;
            }
        }

        private static void AddOrUpdateSystemInstanceItem(BiPortalDbContext ctx, string name, string value)
        {
            var item = ctx.SystemInstance.FirstOrDefault(x => x.Name == name);

            if (item == null)
            {
                item = new SystemInstance() { Name = name, Value = value };
                ctx.SystemInstance.Add(item);
            }
            else
            {
                item.Value = value;
            }
        }
    }
}
