using System.ComponentModel.DataAnnotations.Schema;

namespace BiPortal.Models.Entities
{
    /// <summary>
    /// Tracks any data sources certificates that are signed with a root certificate 
    /// such that they are can be trusted
    /// </summary>
    public class TrustedRootCertificate
    {
        public int Id { get; set; }
        /// <summary>
        /// Certificate thumbprint
        /// </summary>
        public string Thumbprint { get; set; }

        public int SourceSystemId { get; set; }

        [ForeignKey(nameof(SourceSystemId))]
        public virtual SourceSystem SourceSystem { get; set; }
    }
}
