/*
 * Parses a string into enum type T by member name, ignoring case; Enum.Parse throws on null or
 * unknown text.
 */
using System;

namespace Perspective.WebDeploy.Classes
{
    static class Extensions
    {
        internal static T ParseEnum<T>(this String value)
        {
            return (T)Enum.Parse(typeof(T), value, true);
        }
    }
}
