namespace BiPortal.Models.DTOs
{
    /// <summary>
    /// This model contains the state of the top navigation portion of the UI
    /// </summary>
    public class TopNav
    {
        /// <summary>
        /// The text for the title of the page when on the asset view
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Displaying the logo OR the title (not both)
        /// </summary>
        public bool HasLogo { get; set; }

        /// <summary>
        /// Without a logo, the default title is shown.
        /// </summary>
        public TopNav()
        {
            Title = "LANDETO PUBLISH";
            HasLogo = false;
        }

    }
}
