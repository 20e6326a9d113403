/*
 * Wraps a single string Value and nothing else.
 */
namespace BiPortal.Models.DTOs
{
    public class JiraCustomValue
    {
        public string Value { get; set; }
    }
}
