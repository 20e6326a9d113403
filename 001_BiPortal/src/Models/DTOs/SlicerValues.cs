/*
 * Wraps a sequence of strings under CustomAttributes, with no other data.
 */
using System.Collections.Generic;


namespace BiPortal.Models.DTOs
{
    public class SlicerValues
    {
        public IEnumerable<string> CustomAttributes { get; set; }
    }
}
