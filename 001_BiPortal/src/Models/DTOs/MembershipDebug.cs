/*
 * Records the outcome of resolving one object id: whether it resolved or hit an error, an error
 * message, and the object's name, mail, type and principal name.
 */
using System;

namespace BiPortal.Models.DTOs
{
    public class MembershipDebug
    {
        public Guid ObjectId { get; set; }
        public bool Resolved { get; set; }
        public bool Error { get; set; }
        public string ErrorMessage { get; set; }
        public string DisplayName { get; set; }
        public string EmailAddress { get; set; }
        public string ObjectType { get; set; }
        public string UserPrincipalName { get; set; }

        /// <summary>
        /// Starts unresolved and error-free, with every string empty rather than null.
        /// </summary>
        internal MembershipDebug(Guid objectId)
        {
            ObjectId = objectId;
            Resolved = false;
            Error = false;
            ErrorMessage = string.Empty;
            DisplayName = string.Empty;
            EmailAddress = string.Empty; 
            ObjectType = string.Empty;
            UserPrincipalName = string.Empty;
        }
    }
}
