using System;
using System.ComponentModel;

namespace BiPortal.Models.Enums;

/// <summary>
/// The different sets of API endpoints that a <see cref="Entities.ApiKey"/> may be scoped to
/// </summary>
[Flags]
public enum ApiScope
{
    /// <summary>
    /// None is 0, so an unscoped key has no scope bit set.
    /// </summary>
    [Description("None")]
    None = 0,
    [Description("Glossary")]
    Glossary = 1,
    [Description("Usage")]
    Usage = 2,
    [Description("Bridge")]
    Bridge = 3
}
