/*
 * Describes one built-in JavaScript asset library: its file, version and what the client needs
 * before loading it. The constructor works out the two Requires flags from its inputs, so callers
 * pass only the proxy id list and the HTTP call id.
 */
using System;
using System.Collections.Generic;

namespace BiPortal.Classes.BuiltInTypes
{
    public class BuiltInAssetLibrary
    {
        public string FileName { get; private set; }
        public string Version { get; private set; }
        public List<int> OAuthProxyIds { get; private set; }
        public int HttpCallId { get; private set; }
        public bool HasEmbedding { get; private set; }
        public bool RequiresOAuthProxy { get; private set; }
        public bool RequiresHttpCall { get; private set; }
        public bool RequiresUpn { get; private set; }
        public bool IsValid => true;
        public string ErrorMessage => String.Empty;
        public string MimeType => "text/javascript";

        public BuiltInAssetLibrary(string fileName, string version, bool hasEmbedding, bool requiresUpn, List<int> oAuthProxyIds, int httpCallId = 0)
        {
            FileName = fileName;
            Version = version;
            HasEmbedding = hasEmbedding;
            RequiresUpn = requiresUpn;

            // An empty list gives false. The list must not be null, because Count is read before
            // it is stored.
            RequiresOAuthProxy = oAuthProxyIds.Count > 0;
            OAuthProxyIds = oAuthProxyIds;

            // Only a positive id counts. An id of 7 gives true, while the default 0 or any
            // negative id leaves RequiresHttpCall false.
            RequiresHttpCall = httpCallId > 0;
            HttpCallId = httpCallId;
        }
    }
}
