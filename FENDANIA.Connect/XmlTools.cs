/*
 * Escapes <, >, &, quotes and apostrophes as XML entities through SecurityElement.
 */
using System.Security;

namespace FENDANIA.Connect
{
    public static class XmlTools
    {
        public static string Escape(string str)
        {
            return System.Security.SecurityElement.Escape(str);
        }
    }
}
