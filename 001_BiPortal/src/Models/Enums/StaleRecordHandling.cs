/*
 * How to treat local records that no longer exist in the source system: leave them, delete them,
 * or disassociate them. None is the default.
 */
using System.ComponentModel;

namespace BiPortal.Models.Enums;

public enum StaleRecordHandling
{
    [Description("None")]
    None,

    [Description("Remove records that exist in Landeto Publish but no longer exist in the source system.")]
    DeleteMissingRecords,
        
    [Description("Disassociate records that exist in Landeto Publish but no longer exist in the source system.")]
    DisassociateMissingRecords
}
