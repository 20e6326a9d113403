/*
 * Settings row for each user, keyed by the user's GUID, with a get-or-create helper that makes
 * sure a row exists.
 */
using BiPortal.Classes.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;
using BiPortal.Models.Extensions;

namespace BiPortal.Models.Entities
{
    public class UserConfig
    {
        [Key]
        public Guid UserGuid { get; set; }
        public int? LayoutId { get; set; }

        [SqlDefaultValue(DefaultValue = "0")]
        public bool ShowVersionAnnouncement { get; set; }

        [SqlDefaultValue(DefaultValue = "0")]
        public bool ShowEula { get; set; }

        public virtual ICollection<Connection> Connections { get; set; }

        /// <summary>
        /// Gets the user's associated UserConfig data from the database, 
        /// if none is present then saves the initial config & creates the UserConfig record first
        /// </summary>
        internal static UserConfig GetUserConfig(BiPortalDbContext ctx, Guid userId)
        {
            // Looks the row up by key. When none exists, a new one with ShowVersionAnnouncement
            // false is added and saved at once, so later calls find it; LayoutId stays null and
            // ShowEula false.
            var userConfig = ctx.UserConfigs.FirstOrDefault(x => x.UserGuid == userId);
            if (userConfig == null)
            {
                userConfig = new UserConfig
                {
                    UserGuid = userId,
                    ShowVersionAnnouncement = false
                };
                ctx.UserConfigs.Add(userConfig);
                // SaveChanges commits every pending change tracked by ctx, not only this insert,
                // so any unsaved work the caller has made is written too.
                ctx.SaveChanges();
            }
            return userConfig;
        }
    }
}
