/*
 * Caches one RoleTypes value in AppRoleFlag for a user Guid.
 */
using System;
using BiPortal.Models.Enums;

namespace BiPortal.Models.Entities
{
    public class AppRoleCache
    {
        public int Id { get; set; }
        public Guid UserId { get; set; }
        public RoleTypes AppRoleFlag { get; set; }
    }
}
