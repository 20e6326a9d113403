/*
 * Role flags meant to be combined bitwise. Each role has its own power of two, so Consumer plus
 * Publisher is 5, and None (0) means no role at all. Each Description repeats its member name.
 */
using System;
using System.ComponentModel;

namespace BiPortal.Models.Enums;

[Flags]
public enum RoleTypes
{
    [Description("None")]
    None = 0,
    [Description("Consumer")]
    Consumer = 1,
    [Description("HelpdeskOperator")]
    HelpdeskOperator = 2,
    [Description("Publisher")]
    Publisher = 4,
    [Description("Administrator")]
    Administrator = 8,
    [Description("GlossarySteward")]
    GlossarySteward = 16,
    [Description("GlossaryReader")]
    GlossaryReader = 32,
    [Description("TagManager")]
    TagManager = 64
}
