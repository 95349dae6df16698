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
        /// The key type is chosen by the kty entry. A kty of 3 means RSA, 2 means elliptic curve.
        /// Any other key type, a missing kty, or a null map, gives null.
        /// </summary>
        public static CredentialPublicKey FromCbor(CBORObject cbor)
        {
            if(cbor == null)
                return null;

            CBORObject keyType = cbor[KeyTypeLabel];
            if (keyType == null)
                return null;

            if (keyType.Equals(CBORObject.FromObject(3)))
                return RsaKey.FromCbor(cbor);
            else if (keyType.Equals(CBORObject.FromObject((int)CoseKeyType.EC2)))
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
