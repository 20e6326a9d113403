/*
 * Stores a mail template by Type and Name, with its body, recipient, subject, token list,
 * description and a Customised flag.
 */
using BiPortal.Models.Extensions;

namespace BiPortal.Models.Entities
{
    public class MailTemplate
    {
        public int Id { get; set; }
        public string Type { get; set; }

        public string Body { get; set; }

        /// <summary>
        /// The SQL defaults below apply to rows written without these columns: Recipient is empty,
        /// Customised is false and Tokens is '[]'.
        /// </summary>
        [SqlDefaultValue(DefaultValue = "''")]
        public string Recipient { get; set; }

        [SqlDefaultValue(DefaultValue = "'[]'")]
        public string Subject { get; set; }
        
        [SqlDefaultValue(DefaultValue = "0")]
        public bool Customised { get; set; }

        [SqlDefaultValue(DefaultValue = "'[]'")]
        public string Tokens { get; set; }

        [SqlDefaultValue(DefaultValue = "1")]
        public string Description { get; set; }
        public string Name { get; set; }
    }

}
