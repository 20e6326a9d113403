// Stands in for Microsoft.Security.Application.Encoder (AntiXSS library): LdapFilterEncode only.
using System.Text;

namespace Microsoft.Security.Application
{
    public static class Encoder
    {
        /// <summary>Escapes a value for an LDAP search filter as RFC 4515 asks: NUL ( ) * \ become \XX.</summary>
        public static string LdapFilterEncode(string input)
        {
            if (input == null) return null;
            var sb = new StringBuilder(input.Length);
            foreach (var c in input)
            {
                if (c == '\0' || c == '(' || c == ')' || c == '*' || c == '\\') sb.Append('\\').Append(((int)c).ToString("x2"));
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
