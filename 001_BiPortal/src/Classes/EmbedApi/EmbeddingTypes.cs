/*
 * Embedding providers; PbiAod is the only member, so it is also the default.
 */
namespace BiPortal.Classes.EmbedApi
{
    public enum EmbeddingTypes
    {
        PbiAod
    }
}
