/*
 * Groups assets into named draft areas that have audience Guids and linked source systems.
 * GetDefaultDraftAreaAsync looks up the area flagged IsDefault.
 */
using System.Data.Entity;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Threading.Tasks;

namespace BiPortal.Models.Entities
{
    public class DraftArea : SourcedRecord
    {
        public string Name { get; set; }
        public bool IsDefault { get; set; }
        public virtual ICollection<BIAsset> BIAssets { get; set; }
        public virtual ICollection<DraftAreaAudience> DraftAreaAudiences { get; set; }

        [InverseProperty("DraftArea")]
        public virtual ICollection<SourceSystem> SourceSystems { get; set; }
        
        /// <summary>
        /// FirstAsync throws InvalidOperationException when no area has IsDefault set. If several
        /// do, which one is returned is not fixed, because no order is applied.
        /// </summary>
        public async static Task<DraftArea> GetDefaultDraftAreaAsync(BiPortalDbContext db)
        {
            return await db.DraftAreas.FirstAsync(draftArea => draftArea.IsDefault);
        }
    }
}
