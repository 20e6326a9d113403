/*
 * Describes an action for an asset connection: a type string and a list of token/value parameters.
 */
using System.Collections.Generic;

namespace BiPortal.Models.DTOs.Assets
{

    public class AssetConnection
    {
        public AssetConnectionAction Action { get; set; }
    }

    public class AssetConnectionAction
    {
        public string Type { get; set; }
        public List<AssetConnectionParam> Params { get; set; }
        /// <summary>
        /// Params starts as an empty list, so callers can add parameters without first checking for
        /// null.
        /// </summary>
        public AssetConnectionAction()
        {
            Params = new List<AssetConnectionParam>();
        }

    }

    public class AssetConnectionParam
    {
        public string Token { get; set; }
        public string Value { get; set; }
    }
}
