/*
 * Encodes an elliptic-curve public key from ECParameters in compressed point form: one prefix byte
 * chosen by the parity of Y, followed by X unchanged.
 */
using System.IO;
using System.Security.Cryptography;

namespace Misaria.Norterel.Fido2.Utils.Crypto
{
    public static class EccKeyExtentions
    {
        public static byte[] GetCompressedEccKey(this ECParameters prms)
        {
            byte[] xp = prms.Q.X;
            byte[] yp = prms.Q.Y;

            using (var ms = new MemoryStream())
            {
                // Y is big-endian, so its last byte holds the lowest bit; a Y ending in 0x3B is
                // odd and gives prefix 0x03. The result is one byte longer than X, so 33 bytes for
                // 32-byte coordinates.
                ms.WriteByte((byte)(0x2 + (yp[yp.Length - 1] & 0x1))); // y座標の偶奇により0x02(偶数)か0x03(奇数)になる
                ms.Write(xp, 0, xp.Length);
                return ms.ToArray();
            }
        }
    }
}
