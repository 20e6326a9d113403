/*
 * Shapes an issue payload: Fields holds summary, description, issue type and a project whose Key
 * defaults to BiPortal.
 */
namespace BiPortal.Models.DTOs
{
    public class BiPortalIssue
    {
        public BiPortalFields Fields { get; set; }
    }
    public class BiPortalFields
    {
        public string Summary { get; set; }
        public string Description { get; set; }
        public JiraIssuetype Issuetype { get; set; }
        public JiraProject Project { get; set; } = new JiraProject() { Key = "BiPortal" };
    }
}
