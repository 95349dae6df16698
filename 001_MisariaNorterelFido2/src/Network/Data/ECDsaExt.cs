/*
 * Builds a .NET ECDsa public key on the NIST P-256 curve, either from a 65-byte uncompressed point
 * or from separate X and Y coordinates. The byte-array overload checks the input and splits it,
 * then calls the coordinate overload, which does the actual key creation.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace Misaria.Norterel.Fido2.Network.Data
{
    /// <summary>
    /// https://docs.microsoft.com/ja-jp/dotnet/api/system.security.cryptography.ecdsa?view=netframework-4.7.2
    /// </summary>
    public  static class ECDsaExt
    {
        /// <summary>
        /// get ECDsa object.
        /// </summary>
        /// <param name="pkBytes">pkBytes</param>
        /// <returns>ECDsa object.</returns>
        public static ECDsa GetECDsaPublicKey(byte[] pkBytes)
        {
            // Input must be exactly 65 bytes beginning with 0x04, the uncompressed point form 0x04
            // || X(32) || Y(32). A null array, any other length or any other first byte throws
            // before any key is built.
            if (pkBytes == null)
            {
                throw new ArgumentNullException("pkBytes is null.");
            }
            if(pkBytes.Count() != 65)
            {
                throw new ArgumentException("pkBytes.Length isn't 65.");
            }
            if(pkBytes[0] != 0x04)
            {
                throw new ArgumentException("pkBytes isn't EccKey.");
            }

            // Bytes 1–32 become X and bytes 33–64 become Y.
            return GetECDsaPublicKey(pkBytes.Skip(1).Take(32).ToArray(), pkBytes.Skip(33).Take(32).ToArray());
        }

        /// <summary>
        /// get ECDsa object from x and y.
        /// </summary>
        /// <param name="x">x</param>
        /// <param name="y">y</param>
        /// <returns>ECDsa object.</returns>
        public static ECDsa GetECDsaPublicKey(byte[] x, byte[] y)
        {
            // Only the public point Q is set, so the resulting ECDsa object can verify but holds
            // no private key. The curve is always P-256, whatever the coordinates' length.
            var param = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint()
                {
                    X = x,
                    Y = y
                }
            };
            return ECDsa.Create(param);
        }

    }
}
