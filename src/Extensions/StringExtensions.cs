/*
 * Two string helpers: a rough shape check for XML text and a hex-to-bytes decoder.
 */
using System;
using System.Linq;

namespace BrataFen.Extensions
{
    public static class StringExtensions
    {
        public static bool LooksLikeXml(this string value)
        {
            return value.StartsWith("<") && value.EndsWith(">") && value.Count(x => x == '<') == value.Count(x => x == '>');
        }

        public static byte[] GetBytesFromHex(this string value)
        {
            // Each byte takes two characters: "0aFF" gives 0x0A, 0xFF. An odd last character is
            // ignored, and non-hex text throws FormatException.
            var arr = new byte[value.Length >> 1];

            for (var i = 0; i < value.Length >> 1; ++i)
            {
                arr[i] = byte.Parse(value.Substring(i*2, 2), System.Globalization.NumberStyles.HexNumber);
            }

            return arr;
        }
    }
}
