/*
 * Computes an ECDH shared secret on the NIST P-256 curve with BouncyCastle, from a raw private
 * scalar and an encoded public point.
 */
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;

namespace Misaria.Norterel.Fido2.Utils.Crypto
{
    public static class EcdhUtils
    {
        public static byte[] GetEcdh(byte[] PrivateKeyIn, byte[] PublicKeyIn)
        {
            var c = new ECDHCBasicAgreement();
            var curve_params = NistNamedCurves.GetByName("P-256");
            var domain_params = new ECDomainParameters(curve_params.Curve, curve_params.G, curve_params.N, curve_params.H, curve_params.GetSeed());
            // The private key is read as an unsigned big-endian integer. The public key must be a
            // point encoding that DecodePoint accepts for this curve, such as 0x04 followed by X
            // and Y.
            var pri_param = new ECPrivateKeyParameters(new BigInteger(1, PrivateKeyIn), domain_params);
            var pub_param = new ECPublicKeyParameters(domain_params.Curve.DecodePoint(PublicKeyIn), domain_params);

            c.Init(pri_param);
            // Returns the agreed value as unsigned big-endian bytes without leading zeros. The
            // result is shorter than 32 bytes whenever its top byte is zero, so a caller needing a
            // fixed width must pad it.
            return c.CalculateAgreement(pub_param).ToByteArrayUnsigned();
        }
    }
}
