/*
 * Resolves a charset name to an Encoding, treating null as "us-ascii". If the runtime rejects the
 * name, ISO-8859-1 (in any letter case) falls back to an IdentityEncoding and any other name
 * yields null.
 */
using System;
using System.Globalization;
using System.Text;

namespace Mews.Mime
{
    internal static class EncodingHelper
    {
        internal static Encoding GetEncoding(string charset)
        {
            if (charset == null) charset = "us-ascii";
            try
            {
                return Encoding.GetEncoding(charset);
            }
            catch (ArgumentException)
            {
            }
            catch (PlatformNotSupportedException)
            {
            }
            if (charset.ToUpper(CultureInfo.InvariantCulture).Equals("ISO-8859-1"))
                return new Text.IdentityEncoding();
            return null;
        }
    }
}
