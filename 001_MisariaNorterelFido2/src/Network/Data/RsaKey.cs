/*
 * Holds an RSA credential public key in COSE form, storing the modulus and exponent as byte arrays
 * under the labels -1 and -2, beside the shared kty and alg labels. It can be read from and
 * written to a CBOR map. Signature checking and the key-format export throw NotSupportedException,
 * so code that works through CredentialPublicKey must expect that for RSA keys.
 */
using PeterO.Cbor;
using Misaria.Norterel.Fido2.Utils.Cbor;
using System;
using System.Security.Cryptography;

namespace Misaria.Norterel.Fido2.Network.Data
{
    /// <summary>
    /// https://www.w3.org/TR/2019/REC-webauthn-1-20190304/#sctn-encoded-credPubKey-examples
    /// </summary>
    public class RsaKey : CredentialPublicKey
    {
        /// <summary>
        /// NLabel.
        /// </summary>
        protected static readonly CBORObject NLabel = CBORObject.FromObject(-1);

        /// <summary>
        /// ELabel.
        /// </summary>
        protected static readonly CBORObject ELabel = CBORObject.FromObject(-2);

        /// <summary>
        /// N
        /// </summary>
        public byte[] N { get; set; }

        /// <summary>
        /// E
        /// </summary>
        public byte[] E { get; set; }


        /// <summary>
        /// Ctor
        /// </summary>
        public RsaKey()
        {
            // Neither constructor sets KeyType, so it stays 0 until something assigns it. FromCbor
            // assigns it; otherwise ToCbor writes kty as 0.
            this.N = null;
            this.E = null;
            this.Algorithm = Algorithm.Unknown;
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public RsaKey(Algorithm alg, byte[] n, byte[] e)
        {
            this.Algorithm = alg;
            this.N = n;
            this.E = e;
        }
        

        /// <summary>
        /// convert to CBORObject.
        /// </summary>
        /// <returns>CBORObject</returns>
        public override CBORObject ToCbor()
        {
            CBORObject cbor = CBORObject.NewMap();
            cbor[KeyTypeLabel] = CBORObject.FromObject(this.KeyType);
            // Unlike EccKey, alg is always written here, even when Algorithm is Unknown.
            cbor[AlgorithmLabel] = CBORObject.FromObject(this.Algorithm.EncodeToInt());
            cbor[NLabel] = CBORObject.FromObject(this.N);
            cbor[ELabel] = CBORObject.FromObject(this.E);
            return cbor;
        }

        /// <summary>
        /// Verify signature. Not supported for RSA keys.
        /// </summary>
        /// <param name="message">data</param>
        /// <param name="signature">signature</param>
        /// <returns>valid.</returns>
        public override bool VerifySignature(byte[] message, byte[] signature)
        {
            // Always throws, for every input, including when called through the base
            // CredentialPublicKey type.
            throw new NotSupportedException("RSA signature verification is not supported.");
        }

        /// <summary>
        /// Get key format. Not supported for RSA keys.
        /// </summary>
        /// <returns>Key format.</returns>
        public override byte[] GetKeyFormat()
        {
            // Always throws, so RSA keys cannot be turned into the raw key format that EccKey
            // produces.
            throw new NotSupportedException("RSA key format is not supported.");
        }

        /// <summary>
        /// Hides the base FromCbor, which dispatches here when kty is 3. Each label is read
        /// directly, so a map lacking kty fails at GetInt.
        /// </summary>
        public static new RsaKey FromCbor(CBORObject cbor)
        {
            var key = new RsaKey()
            {
                KeyType = cbor[KeyTypeLabel].GetInt(),
                Algorithm = AlgorithmExt.FromCbor(cbor[AlgorithmLabel]),
                N = CborObjectExt.GetByteArray(cbor[NLabel]),
                E = CborObjectExt.GetByteArray(cbor[ELabel])
            };
            return key;
        }

    }
}
