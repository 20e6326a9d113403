namespace BiPortal.Classes.Content
{
    /// <summary>
    /// Ids of seeded source systems: the internal one, seeded first, owns built-in content.
    /// </summary>
    public enum SourceSystems
    {
        BuiltIn = 1
    }
}
