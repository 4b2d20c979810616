/*
 * Converts between bytes and the URL-safe Base64 alphabet, dropping padding on encode and
 * restoring it on decode so Convert.FromBase64String can parse the result.
 */
using System;

namespace PstSearch.Core.Licensing
{
    /// <summary>Base64 RFC 4648 §5 (-, _, bez =). Dekodowanie uzupełnia brakujący padding.</summary>
    public static class Base64Url
    {
        public static string Encode(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <exception cref="FormatException">Zły format (długość daje resztę 1 z dzielenia przez 4).</exception>
        public static byte[] Decode(string s)
        {
            if (s == null) throw new ArgumentNullException("s");
            string t = s.Trim().Replace('-', '+').Replace('_', '/');
            // Example: two bytes encode to three characters, so a length of 3 gets one '=' back
            // and a length of 2 (one byte) gets two.
            switch (t.Length % 4)
            {
                case 2: t += "=="; break;
                case 3: t += "="; break;
                case 0: break;
                default: throw new FormatException("base64url");
            }
            return Convert.FromBase64String(t);
        }
    }
}
