using PeterO.Cbor;
using System;

namespace Misaria.Norterel.Fido2.Network.Data
{
    /// <summary>
    /// https://www.w3.org/TR/2019/REC-webauthn-1-20190304/#public-key-credential
    /// or https://www.w3.org/TR/2019/REC-webauthn-1-20190304/#flags
    /// </summary>
    public abstract class CredentialPublicKey
    {
        /// <summary>
        /// KeyTypeLabel.
        /// </summary>
        protected static readonly CBORObject KeyTypeLabel = CBORObject.FromObject(1);

        /// <summary>
        /// AlgorithmLabel.
        /// </summary>
        protected static readonly CBORObject AlgorithmLabel = CBORObject.FromObject(3);

        /// <summary>
        /// Algorithm.
        /// </summary>
        public Algorithm Algorithm { get; set; }

        /// <summary>
        /// KeyType.
        /// </summary>
        public int KeyType { get; set; }


        /// <summary>
        /// The key type is chosen only by the number of map entries. Four entries (kty, alg, n, e)
        /// mean RSA, five (kty, alg, crv, x, y) mean elliptic curve. Any other count, or a null
        /// map, gives null.
        /// </summary>
        public static CredentialPublicKey FromCbor(CBORObject cbor)
        {
            if(cbor == null)
                return null;

            if (4 == cbor.Count)
                return RsaKey.FromCbor(cbor);
            else if (5 == cbor.Count)
                return EccKey.FromCbor(cbor);
            return null;
        }

        public abstract CBORObject ToCbor();

        /// <summary>
        /// Verify signature.
        /// </summary>
        /// <param name="message">data</param>
        /// <param name="signature">signature</param>
        /// <returns>valid.</returns>
        public abstract bool VerifySignature(byte[] message, byte[] signature);

        /// <summary>
        /// Get key format.
        /// </summary>
        /// <returns>Key format.</returns>
        public abstract byte[] GetKeyFormat();
    }
}
