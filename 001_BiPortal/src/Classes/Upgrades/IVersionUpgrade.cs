/*
 * Versioned upgrade that reports whether it was already applied, then migrates the database
 * context.
 */
using System;
using BiPortal.Models;

namespace BiPortal.Classes.Upgrades;

interface IVersionUpgrade
{
    Version Version { get; }

    bool AlreadyApplied(Version seedVersion);
    void Migrate(BiPortalDbContext dbContext);
}
