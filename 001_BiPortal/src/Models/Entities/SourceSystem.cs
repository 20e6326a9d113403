/*
 * Connection to an external data source, with its assets, sync history and entities reached
 * through navigation collections. Type and SyncStatus are stored as strings. The unmapped ConType
 * and SyncStatusType properties parse those strings into enums on read and write the enum name
 * back on set, so the string columns are what the database stores.
 */
using BiPortal.Classes.Utils;
using BiPortal.Models.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace BiPortal.Models.Entities
{
    public class SourceSystem
    {
        public int Id { get; set; }
        
        public string Type { get; set; }

        [NotMapped]
        public ConnectorTypes ConType
        {
            // Type is parsed again on every read; how null or unknown text behaves depends on
            // ParseEnum.
            get { return Type.ParseEnum<ConnectorTypes>(); }
            set { Type = value.ToString(); }
        }
        public string Name { get; set; }

        public string Configuration { get; set; }

        public bool Enabled { get; set; }
        public bool IsBuiltIn { get; set; }

        public string SyncStatus { get; set; }

        [NotMapped]
        public SyncStatus SyncStatusType
        {
            get { return SyncStatus.ParseEnum<SyncStatus>(); }
            set { SyncStatus = value.ToString(); }
        }

        public string Message { get; set; }
        public DateTimeOffset? LastSync { get; set; }

        public Guid RegisterAssetsAs { get; set; }

        /// <summary>
        /// DraftAreaId is nullable, so a source can exist without a linked draft area.
        /// </summary>
        [ForeignKey(nameof(DraftArea))]
        public int? DraftAreaId { get; set; }
        public virtual DraftArea DraftArea { get; set; }

        public virtual ICollection<BIAsset> BIAssets { get; set; }

        public virtual ICollection<SyncHistory> History { get; set; }

        public virtual ICollection<Entity> Entities { get; set; }
        public StaleRecordHandling StaleRecordHandling { get; set; }
        public string LastRunVersion { get; set; }
    }
}
