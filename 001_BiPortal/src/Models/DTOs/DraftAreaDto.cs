/*
 * Maps DraftArea entities to a transfer shape that holds the audiences as strings.
 */
using BiPortal.Models.Entities;
using System.Collections.Generic;
using System.Linq;

namespace BiPortal.Models.DTOs
{
    public class DraftAreaDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public List<string> Audiences { get; set; }  
        public bool? IsDefault { get; set; }

        /// <summary>
        /// A null audience collection yields null Audiences rather than an empty list; otherwise
        /// each entry's Audience value is turned into text with ToString.
        /// </summary>
        public static DraftAreaDto FromEntity(DraftArea draftArea) => new DraftAreaDto {
            Id = draftArea.Id,
            Audiences = draftArea.DraftAreaAudiences == null ? null : draftArea.DraftAreaAudiences.Select(audience => audience.Audience.ToString()).ToList(),
            Name = draftArea.Name,
            IsDefault = draftArea.IsDefault
        };

        /// <summary>
        /// Mapping is lazy, so entities are converted only when the result is enumerated.
        /// </summary>
        public static IEnumerable<DraftAreaDto> FromEntities(IList<DraftArea> daEntities) => daEntities.Select(daEntity => FromEntity(daEntity));
    }
}
