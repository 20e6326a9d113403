/*
 * Marks a property with SQL default text, at most once per property.
 */
using System;

namespace BiPortal.Models.Extensions
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class SqlDefaultValueAttribute : Attribute
    {
        public string DefaultValue { get; set; }
    }
}
