/*
 * Holds a collection of integers under CustomAttributes and nothing else.
 */
using System.Collections.Generic;

namespace BiPortal.Models.DTOs
{
    public class EntityFilters
    {
        public ICollection<int> CustomAttributes { get; set; }
    }
}
