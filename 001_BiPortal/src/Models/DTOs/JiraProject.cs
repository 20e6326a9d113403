/*
 * Holds a project Key; BiPortalFields defaults it to BiPortal.
 */
namespace BiPortal.Models.DTOs
{
    public class JiraProject
    {
        public string Key { get; set; }
    }
}
