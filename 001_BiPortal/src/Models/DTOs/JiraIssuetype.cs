/*
 * Names an issue type; BiPortalFields holds one as Issuetype.
 */
namespace BiPortal.Models.DTOs
{
    public class JiraIssuetype
    {
        public string Name { get; set; }
    }
}
