/*
 * Holds a single draft area id and nothing else.
 */
namespace BiPortal.Models.DTOs
{
    public class DraftAreaAudienceDto
    {
        public int DraftAreaId { get; set; }
    }
}
