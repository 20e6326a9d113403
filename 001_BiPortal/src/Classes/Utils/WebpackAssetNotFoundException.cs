/*
 * Exception for a named webpack asset of a given type that is missing from a build. The message
 * names all three values, with the enum values shown by their member names.
 */
using System;
using System.Runtime.Serialization;

namespace BiPortal.Classes.Utils
{
    [Serializable]
    public class WebpackAssetNotFoundException : Exception
    {
        public WebpackAssetNotFoundException()
        {
        }

        public WebpackAssetNotFoundException(string assetName, WebPackAssetType assetType, WebPackBuildType buildType, Exception innerException = null)
            : base(string.Format("Asset '{0}' with type '{1}' could not be found in build '{2}'.", assetName, assetType, buildType), innerException)
        {
        }

        /// <summary>
        /// Lets the [Serializable] exception be rebuilt from serialized data.
        /// </summary>
        protected WebpackAssetNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
