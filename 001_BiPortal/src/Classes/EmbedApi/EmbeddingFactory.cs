/*
 * Maps an embedding type to its implementation. PbiAod gets a new PbiAodEmbedding on each call,
 * and any other type throws.
 */
namespace BiPortal.Classes.EmbedApi
{
    #region Using Directives

    using BiPortal.Classes.EmbedApi.PbiAod;
    using BiPortal.Models.Entities;

    #endregion

    public class EmbeddingFactory
    {
        public static IEmbedding Get(EmbeddingTypes type)
        {
            switch (type)
            {
                case EmbeddingTypes.PbiAod:
                    return new PbiAodEmbedding();
                default:
                    throw new System.Exception("Unsupported embedding type");
            }
        }   
    }
}
