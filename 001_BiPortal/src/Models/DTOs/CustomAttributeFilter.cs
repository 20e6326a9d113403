/*
 * Pairs an Id with a list of string Values.
 */
using System.Collections.Generic;

namespace BiPortal.Models.DTOs
{
    public class CustomAttributeFilter
    {
        public int Id { get; set; }
        public List<string> Values { get; set; }
    }
}
