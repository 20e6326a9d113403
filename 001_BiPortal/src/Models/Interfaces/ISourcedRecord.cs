/*
 * Record drawn from a source system: local id, source item id, owning system and optional
 * last-sync time.
 */
using BiPortal.Models.Entities;
using System;

namespace BiPortal.Models.Interfaces;

public interface ISourcedRecord
{
    int Id { get; set; }

    string SourceItemId { get; set; }

    int SourceSystemId { get; set; }
    SourceSystem SourceSystem { get; set; }

    DateTimeOffset? LastSynced { get; set; }
}
