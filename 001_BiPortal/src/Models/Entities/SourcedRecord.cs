using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;
using BiPortal.Models.Extensions;
using BiPortal.Models.Interfaces;

namespace BiPortal.Models.Entities
{
    /// <summary>
    /// This class forms the basis of any entity within the database that has origins in another remote
    /// data source. 
    /// </summary>
    public abstract class SourcedRecord : ISourcedRecord
    {
        /// <summary>
        /// SourceItemId holds the item's id in the remote source.
        /// </summary>
        public int Id { get; set; }
        public string SourceItemId { get; set; }

        /// <summary>
        /// The database default of 1 matches the fallback in InferSourceSystemId.
        /// </summary>
        [SqlDefaultValue(DefaultValue = "1")]
        public int SourceSystemId { get; set; }

        /// <summary>
        /// Left out of JSON output, so serialisation does not follow the navigation.
        /// </summary>
        [ForeignKey(nameof(SourceSystemId))]
        [JsonIgnore]
        public virtual SourceSystem SourceSystem { get; set; }

        /// <summary>
        /// Null means the record has never been synced.
        /// </summary>
        public DateTimeOffset? LastSynced { get; set; }
    }
}
