using System.Web;

namespace BiPortal.Classes.Utils
{
    /// <summary>
    /// Represents an Embed Parameter
    /// </summary>
    public class EmbedParameter
    {
        /// <summary>
        /// The value in the URL for the parameter.
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// value to be applied to the report
        /// </summary>
        public object Value { get; set; }
    }
}
