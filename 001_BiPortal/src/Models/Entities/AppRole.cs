/*
 * Defines app roles and their audiences. Each AppRole owns a collection of AppRoleAudience rows,
 * and each of those rows holds one ObjectId Guid and points back to its role through AppRoleId.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using BiPortal.Classes.Utils;
using BiPortal.Models.Enums;

namespace BiPortal.Models.Entities
{
    public class AppRoleAudience
    {
        public int Id { get; set; }
        public Guid ObjectId { get; set; }

        public int AppRoleId { get; set; }
        [ForeignKey("AppRoleId")]
        public virtual AppRole AppRole { get; set; }
    }

    public class AppRole
    {
        public int Id { get; set; }
        public string DisplayName { get; set; }
        public string Scope { get; set; }
        
        /// <summary>
        /// RoleScope is not a column. Its getter parses the stored Scope text, and its setter
        /// writes the enum name back into Scope.
        /// </summary>
        [NotMapped]
        public RoleScopes RoleScope { 
            get => this.Scope.ParseEnum<RoleScopes>();
            set { this.Scope = value.ToString(); }
        }
        
        public virtual ICollection<AppRoleAudience> Audiences { get; set; }
    }
}
