/*
 * Converts 16-, 32- and 64-bit integers to and from big-endian (network order) byte arrays by
 * reversing BitConverter's host-order bytes on little-endian hosts.
 */
using System;
using System.Linq;

namespace Misaria.Norterel.Standalone.Common.Util
{
    public static class NetworkEndianUtils
    {
        #region ネットワークエンディアン変換
        /// <summary>
        /// リトルエンディアンの場合のみ逆順
        /// 他のエンディアンの時は放置
        /// </summary>
        /// <param name="byteArray"></param>
        /// <returns></returns>
        static byte[] ReverseIfNeeded(byte[] byteArray)
        {
            // On a little-endian host this returns a new reversed array; on any other host it
            // returns the same array instance.
            if (BitConverter.IsLittleEndian)
            {
                return byteArray.Reverse().ToArray();
            }
            else
            {
                return byteArray;
            }
        }

        public static byte[] Serialize(int value)
        {
            // For example, 1 becomes 00 00 00 01 on any host.
            return ReverseIfNeeded(BitConverter.GetBytes(value));
        }

        public static byte[] Serialize(short value)
        {
            return ReverseIfNeeded(BitConverter.GetBytes(value));
        }

        public static byte[] Serialize(ushort value)
        {
            // 0x1234 becomes 12 34.
            return ReverseIfNeeded(BitConverter.GetBytes(value));
        }

        public static byte[] Serialize(long value)
        {
            return ReverseIfNeeded(BitConverter.GetBytes(value));
        }


        /// <summary>
        /// bytes must have exactly the width of the type. The whole array is reversed before
        /// reading from index 0, so a longer array would be read from its trailing bytes, and a
        /// shorter one makes BitConverter throw.
        /// </summary>
        public static long ToLong(byte[] bytes)
        {
            return BitConverter.ToInt64(ReverseIfNeeded(bytes), 0);
        }

        public static int ToInt32(byte[] bytes)
        {
            return BitConverter.ToInt32(ReverseIfNeeded(bytes), 0);
        }

        public static short ToInt16(byte[] bytes)
        {
            return BitConverter.ToInt16(ReverseIfNeeded(bytes), 0);
        }

        public static ushort ToUInt16(byte[] bytes)
        {
            return BitConverter.ToUInt16(ReverseIfNeeded(bytes), 0);
        }
        #endregion
    }
}
