using System.Collections.Generic;

namespace BiPortal.Models.DTOs
{
    /// <summary>
    /// Navigation link shown to the listed audiences.
    /// </summary>
    public class AppNavigationPanelDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        public string Icon { get; set; }
        public List<string> Audience { get; set; }
        /// <summary>
        /// Indicates whether a navigation panel link should open in a new tab on a user's browser or in the same page
        /// </summary>
        public bool InNewTab { get; set; }
    }
}
