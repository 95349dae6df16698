/*
 * Converts between byte arrays and hexadecimal strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Misaria.Norterel.Fido2.Utils.Encoding
{
    public static class HexUtils
    {
        public static byte[] StringToBytes(string str)
        {
            if (str == null) { return null; }
            List<byte> bytes = new List<byte>();
            // Reads two characters per byte and ignores a trailing odd character, so "ABC" gives
            // {0xAB}. A pair with a non-hex character makes Convert.ToByte throw FormatException.
            for (int i = 0; i < str.Length / 2; ++i)
            {
                bytes.Add(Convert.ToByte(str.Substring(i * 2, 2), 16));
            }
            return bytes.ToArray();
        }

        public static string BytesToString(byte[] bytes)
        {
            if (bytes == null) { return null; }
            // Produces uppercase digits with no separators; {0x0A, 0xFF} gives "0AFF".
            return BitConverter.ToString(bytes).Replace("-", "");
        }
    }
}
