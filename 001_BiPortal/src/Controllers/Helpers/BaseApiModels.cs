/*
 * Provides a small error record that pairs an id with a message, and a Json.NET contract resolver
 * that drops named properties from serialized output. The resolver keeps the list of names it was
 * given in its constructor and removes the matching properties each time it builds a type's
 * contract.
 */
using BiPortal.Models.DTOs.Assets;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;


namespace BiPortal.Controllers.Helpers
{
    public class EntityApiError
    {
        public int Id { get; set; }
        public string Message { get; set; }
    }

    public class ExclusionResolver : DefaultContractResolver
    {
        private List<string> PropertiesToIgnore;

        public ExclusionResolver()
        {
            PropertiesToIgnore = new List<string>();
        }

        public ExclusionResolver(string propertyToIgnore)
        {
            PropertiesToIgnore = new List<string> { propertyToIgnore };
        }

        public ExclusionResolver(List<string> propertiesToIgnore)
        {
            PropertiesToIgnore = propertiesToIgnore;
        }

        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            IList<JsonProperty> properties = base.CreateProperties(type, memberSerialization);
            // Matching uses the JSON property name with an exact, case-sensitive comparison.
            return properties.Where(p => !PropertiesToIgnore.Contains(p.PropertyName)).ToList();
        }
    }   
}
