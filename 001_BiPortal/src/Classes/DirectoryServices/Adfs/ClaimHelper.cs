/*
 * Turns claim values holding base64-encoded 16-byte GUIDs into Guid values or their string form,
 * and GetGroups applies this to every group claim of an identity. Input that is not valid base64,
 * or that does not decode to exactly 16 bytes, makes Convert or the Guid constructor throw.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BiPortal.Classes.DirectoryServices.Adfs
{
    public class ClaimHelper
    {
        public static List<string> GetGroups(System.Security.Claims.ClaimsIdentity claimsId)
        {
            return claimsId.FindAll(ClaimValues.GroupClaimType)
                           .Select(c => DecodeObjectId(c.Value))
                           .ToList();
        }

        public static string DecodeObjectId(string encodedValue)
        {
            Byte[] tokenBytes = Convert.FromBase64String(encodedValue);
            Guid objectId = new Guid(tokenBytes);
            return objectId.ToString();
        }

        public static Guid DecodeObjectIdAsGuid(string encodedValue)
        {
            Byte[] tokenBytes = Convert.FromBase64String(encodedValue);
            Guid objectId = new Guid(tokenBytes);
            return objectId;
        }
    }
    
}
