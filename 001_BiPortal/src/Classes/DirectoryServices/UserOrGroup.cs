/*
 * Describes a directory user or group. The comparer treats instances with the same ObjectId as
 * equal, so sets and Distinct keep one of each.
 */
using System;
using System.Collections.Generic;

namespace BiPortal.Classes.DirectoryServices
{
    public class UserOrGroup
    {
        public Guid ObjectId { get; set; }
        public string DisplayName { get; set; }
        public string Mail { get; set; }
        public string ObjectType { get; set; }

        public string LongDisplayName
        {
            // For example, DisplayName Sales with empty Mail gives Sales; with Mail m it gives
            // Sales (m).
            get { return string.IsNullOrEmpty(Mail) ? DisplayName : DisplayName + " (" + Mail + ")"; }
        }

        public string Upn { get; set; }
    }

    public class UserOrGroupComparer : IEqualityComparer<UserOrGroup>
    {
        public bool Equals(UserOrGroup ug1, UserOrGroup ug2)
        {
            return ug1.ObjectId == ug2.ObjectId;
        }

        public int GetHashCode(UserOrGroup ug)
        {
            return ug.ObjectId.GetHashCode();
        }
    }
}
