/*
 * Entity fields used for creation, plus a temporary id.
 */
namespace BiPortal.Models.DTOs.External
{
    public class ApiEntityForCreationDto : ApiEntityDto
    {
        public int TempId { get; set; }
    }
}
