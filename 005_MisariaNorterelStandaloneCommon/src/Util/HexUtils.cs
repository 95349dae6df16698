/*
 * Converts between byte arrays and hexadecimal strings, and returns null for null input in both
 * directions.
 */
using System;
using System.Collections.Generic;

namespace Misaria.Norterel.Standalone.Common.Util
{
    public static class HexUtils
    {
        public static byte[] StringToBytes(string str)
        {
            if (str == null)
            {
                return null;
            }

            var result = new List<byte>();
            // Reads the string two characters at a time, so "ABC" yields only 0xAB and the odd
            // trailing character is dropped; an empty string gives an empty array, and a non-hex
            // pair makes Convert.ToByte throw.
            for (int i = 0; i < str.Length / 2; i++)
            {
                result.Add(Convert.ToByte(str.Substring(i * 2, 2), 16));
            }

            return result.ToArray();
        }

        public static string BytesToString(byte[] bytes)
        {
            if (bytes == null)
            {
                return null;
            }

            // BitConverter gives uppercase pairs joined by dashes, so {0x0A, 0xFF} becomes "0A-FF"
            // and then "0AFF".
            return BitConverter.ToString(bytes).Replace("-", "");
        }
    }
}
