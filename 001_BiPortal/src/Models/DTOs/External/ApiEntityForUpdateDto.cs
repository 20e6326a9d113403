/*
 * Entity fields used for update, plus the ids of its sources and targets.
 */
using System.Collections.Generic;

namespace BiPortal.Models.DTOs.External
{
    public class ApiEntityForUpdateDto : ApiEntityDto
    {
        public IEnumerable<int> Sources { get; set; }
        public IEnumerable<int> Targets { get; set; }
    }
}
