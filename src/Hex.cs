using System;
using System.Text;

namespace Velderen.UCR10
{
    /// <summary>
    /// Hex helpers for the byte blocks exchanged with the reader.
    /// </summary>
    internal static class Hex
    {
        /// <summary>
        /// The block as a byte array (empty for null), or null when it holds anything but
        /// hex digits (spaces allowed); an odd length gets a leading zero.
        /// </summary>
        internal static byte[] OrNull(string s)
        {
            if (s == null)
            {
                // Null gives an empty array. A null result only ever means a character that isn't
                // hex.
                return new byte[0];
            }
            // Trim also strips tabs and newlines at the ends. Inside the text only spaces are
            // removed, so an inner tab is rejected.
            string text = s.Trim().Replace(" ", "");
            foreach (char c in text)
            {
                if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f')))
                {
                    return null;
                }
            }
            if (text.Length % 2 != 0)
            {
                // Example: "ABC" becomes "0ABC", which gives { 0x0A, 0xBC }.
                text = "0" + text;
            }
            byte[] bytes = new byte[text.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(text.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        /// <summary>b[offset .. offset+count) as upper-hex, two digits a byte.</summary>
        internal static string Of(byte[] b, int offset, int count)
        {
            StringBuilder sb = new StringBuilder(count * 2);
            // There are no bounds checks: offset + count past the end throws
            // IndexOutOfRangeException.
            for (int i = offset; i < offset + count; i++)
            {
                sb.Append(b[i].ToString("X2"));
            }
            return sb.ToString();
        }

        internal static string Of(byte[] b) { return Of(b, 0, b.Length); }
    }
}
