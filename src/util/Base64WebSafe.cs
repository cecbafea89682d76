using System;
using System.Text;

namespace com.gallavik.csbox.util
{
    /// <summary>
    /// Base64 of the UTF-8 bytes with '-' and '_' in place of '+' and '/', so that a name fits in
    /// one URL path segment.
    /// </summary>
    class Base64WebSafe
    {
        public static String EncodeString(String s)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).Replace('+', '-').Replace('/', '_');
        }

        public static String DecodeString(String s)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/')));
        }
    }
}
