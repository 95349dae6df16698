/*
 * Converts integers to and from big-endian (network order) bytes on any host, by reversing
 * BitConverter output on little-endian machines.
 */
using System;
using System.Linq;

namespace Misaria.Norterel.Fido2.Utils.Network
{
    public static class NetworkEndianUtils
    {
        public static byte[] Serialize(this int value)
        {
            // Example: 0x01020304.Serialize() gives {0x01, 0x02, 0x03, 0x04} on any host.
            return ReverseIfNeeded(BitConverter.GetBytes(value));
        }

        public static byte[] Serialize(this short value)
        {
            return ReverseIfNeeded(BitConverter.GetBytes(value));
        }

        public static byte[] Serialize(this long value)
        {
            return ReverseIfNeeded(BitConverter.GetBytes(value));
        }

        public static long ToLong(this byte[] bytes)
        {
            // Pass exactly the type's size. On a little-endian host a longer array is reversed
            // first, so the value comes from its last bytes; a shorter array throws.
            return BitConverter.ToInt64(ReverseIfNeeded(bytes), 0);
        }

        public static int ToInt32(this byte[] bytes)
        {
            return BitConverter.ToInt32(ReverseIfNeeded(bytes), 0);
        }

        public static short ToInt16(this byte[] bytes)
        {
            return BitConverter.ToInt16(ReverseIfNeeded(bytes), 0);
        }

        private static byte[] ReverseIfNeeded(byte[] byteArray)
        {
            if (BitConverter.IsLittleEndian)
            {
                // Reverse().ToArray() builds a new array, so the caller's array is left unchanged.
                return byteArray.Reverse().ToArray();
            }
            return byteArray;
        }
    }
}
