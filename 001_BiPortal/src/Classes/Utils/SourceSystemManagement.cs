/*
 * Reads the sourceSystemAudiences array from a JSON configuration string and turns each entry into
 * a Guid.
 */
using BiPortal.Models;
using BiPortal.Models.Entities;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Web;

namespace BiPortal.Classes.Utils
{
    public static class SourceSystemManagement
    {
        public static List<System.Guid> GetAudiencesGuidList(string configString)
        {
            List<System.Guid> sourceSystemAudiences = new List<Guid>();
            var configJson = JObject.Parse(configString);
            var audiences = configJson["sourceSystemAudiences"];

            // A missing key returns an empty list instead of throwing.
            if (audiences == null)
                return sourceSystemAudiences;

            // Each entry's text must parse as a Guid, or the Guid constructor throws a
            // FormatException.
            sourceSystemAudiences = audiences.Select(aud => new Guid(aud.ToString())).ToList();

            return sourceSystemAudiences;
        }


    }
}
