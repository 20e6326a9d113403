namespace BiPortal.Classes.EmbedApi.PbiAod
{
    using System.Collections.Generic;

    /// <summary>
    /// A Power BI REST list answer: its items are in "value".
    /// </summary>
    internal class PBIResponse<T>
    {
        public List<T> Value { get; set; }
    }

    internal class PBIGroup
    {
        public string Id { get; set; }
    }

    internal class PBIItem
    {
        public string Id { get; set; }
    }
}
