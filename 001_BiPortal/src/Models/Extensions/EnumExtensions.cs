/*
 * Treats enum values as sets of names by splitting their comma-separated string form.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BiPortal.Models.Extensions
{
    public static class EnumExtensions
    {
        public static Boolean Intersect(this Enum Source, Enum Target)
        {
            return Source.GetEnumerator().Intersect(Target.GetEnumerator()).Count() > 0;
        }

        // Splits an Enumerable string value into a fully iterable list
        public static IEnumerable<String> GetEnumerator(this Enum value)
        {
            // For a flags value that prints as "Read, Write", this yields "Read" and "Write".
            // Intersect returns true when two values share any name.
            return value.ToString().Split(',').Select(x => x.Trim());
        }
    }
}
