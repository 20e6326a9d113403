using System;
using System.Net.Http;
using System.Web.Http;

namespace BiPortal.Controllers.WebApiControllers
{
    public static class Extensions
    {
        /// <summary>
        /// Joins two byte arrays into a new one. For example, arrays of 3 and 2 bytes give 5 bytes,
        /// with the second starting at index 3.
        /// </summary>
        public static byte[] Combine(this byte[] first, byte[] second)
        {
            var ret = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, ret, 0, first.Length);
            Buffer.BlockCopy(second, 0, ret, first.Length, second.Length);
            return ret;
        }
    }
}
