/*
 * Describes the signed-in user and derives permission flags from a RoleTypes value. Each Is* flag
 * passes Roles and a combined mask to Intersect, and Administrator is part of every mask.
 * IsTermManager is the exception and is set directly. AppType is built from the two catalogue
 * flags.
 */
using BiPortal.Models.Enums;
using BiPortal.Models.Extensions;
using System.Collections.Generic;

namespace BiPortal.Models.DTOs
{
    public class CurrentUser
    {
        internal CurrentUser()
        {
        }

        public string ObjectId { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// Only a Mail exactly equal to an empty string drops the suffix; any other value, null
        /// included, gives "DisplayName (Mail)".
        /// </summary>
        public string LongDisplayName => Mail == string.Empty ? DisplayName : $"{DisplayName} ({Mail})";
        public string Mail { get; set; }
        public string Upn { get; set; }
        /// <summary>
        /// Internal and starting at None; callers outside the assembly read roles through
        /// RolesArray and the Is* flags.
        /// </summary>
        internal RoleTypes Roles { get; set; } = RoleTypes.None;
        public IEnumerable<string> RolesArray => Roles.GetEnumerator();
        public bool IsAdministrator => RoleTypes.Administrator.Intersect(Roles);
        public bool IsPublisher => (RoleTypes.Publisher | RoleTypes.Administrator).Intersect(Roles);
        public bool IsHelpDeskOperator => (RoleTypes.HelpdeskOperator | RoleTypes.Administrator).Intersect(Roles);
        public bool IsTermManager { get; set; }
        public bool IsTagManager => (RoleTypes.Administrator | RoleTypes.TagManager).Intersect(Roles);
        public bool IsConsumer => (RoleTypes.Consumer | RoleTypes.HelpdeskOperator | RoleTypes.Publisher | RoleTypes.Administrator | RoleTypes.TagManager).Intersect(Roles);
        public bool IsGlossarySteward => (RoleTypes.Administrator | RoleTypes.GlossarySteward).Intersect(Roles);
        public bool IsGlossaryReader => (RoleTypes.Administrator | RoleTypes.GlossarySteward | RoleTypes.GlossaryReader).Intersect(Roles);
        /// <summary>
        /// Uses the same mask as IsConsumer; IsDataCatalogue likewise uses the same mask as
        /// IsGlossaryReader.
        /// </summary>
        public bool IsBiCatalogue => (RoleTypes.Consumer | RoleTypes.HelpdeskOperator | RoleTypes.Publisher | RoleTypes.Administrator | RoleTypes.TagManager).Intersect(Roles);
        public bool IsDataCatalogue => (RoleTypes.Administrator | RoleTypes.GlossarySteward | RoleTypes.GlossaryReader).Intersect(Roles);
        /// <summary>
        /// Both is checked first, so it is returned only when IsBiCatalogue and IsDataCatalogue are
        /// true together; None is returned when neither is true.
        /// </summary>
        public AppType AppType {
            get 
            {
                if (IsBiCatalogue && IsDataCatalogue) return AppType.Both;
                if (IsBiCatalogue) return AppType.BiCatalogue;
                if (IsDataCatalogue) return AppType.DataCatalogue;
                return AppType.None;
            }
        }
        public Entities.UserConfig Config { get; set; } 
    }
}
