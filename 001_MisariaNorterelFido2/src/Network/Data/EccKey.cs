using Misaria.Norterel.Fido2.Utils.Cbor;
using Misaria.Norterel.Fido2.Utils.Encoding;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using PeterO.Cbor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Misaria.Norterel.Fido2.Network.Data
{
    /// <summary>
    /// https://www.w3.org/TR/2019/REC-webauthn-1-20190304/#sctn-encoded-credPubKey-examples
    /// </summary>
    public class EccKey : CredentialPublicKey
    {
        /// <summary>
        /// XLabel.
        /// </summary>
        protected static readonly CBORObject XLabel = CBORObject.FromObject(-2);
        
        /// <summary>
        /// YLabel.
        /// </summary>
        protected static readonly CBORObject YLabel = CBORObject.FromObject(-3);

        /// <summary>
        /// CrvLabel.
        /// </summary>
        protected static readonly CBORObject CrvLabel = CBORObject.FromObject(-1);

        /// <summary>
        /// X
        /// </summary>
        public byte[] X { get; set; }

        /// <summary>
        /// Y
        /// </summary>
        public byte[] Y { get; set; }

        /// <summary>
        /// Crv
        /// </summary>
        public int Crv { get; set; }


        /// <summary>
        /// Ctor
        /// </summary>
        public EccKey()
        {
            this.X = null;
            this.Y = null;
            this.Algorithm = Algorithm.Unknown;
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public EccKey(Algorithm alg, byte[] x, byte[] y)
        {
            this.Algorithm = alg;
            this.X = x;
            this.Y = y;
        }



        /// <summary>
        /// convert to CBORObject.
        /// </summary>
        /// <returns>CBORObject</returns>
        public override CBORObject ToCbor()
        {
            CBORObject cbor = CBORObject.NewMap();
            cbor[KeyTypeLabel] = CBORObject.FromObject(this.KeyType);
            // alg is left out when Unknown, so such a key cannot be read back by FromCbor, which
            // expects all five labels.
            if(this.Algorithm != Algorithm.Unknown)
            {
                cbor[AlgorithmLabel] = CBORObject.FromObject(this.Algorithm.EncodeToInt());
            }
            cbor[CrvLabel] = CBORObject.FromObject(this.Crv);
            cbor[XLabel] = CBORObject.FromObject(this.X);
            cbor[YLabel] = CBORObject.FromObject(this.Y);
            return cbor;
        }

        /// <summary>
        /// Verify signature.
        /// </summary>
        /// <param name="message">data</param>
        /// <param name="signature">signature in asn.1r(DER) format</param>
        /// <returns>valid.</returns>
        public override bool VerifySignature(byte[] message, byte[] signature)
        {
            // The authenticator sends a DER-encoded signature; it is converted to raw r||s first and
            // checked with BouncyCastle on P-256. The message is hashed with SHA-256 whatever
            // Algorithm holds.
            var rs = SignatureUtils.ConvertAsn1DerToEcdsaSigValue(signature);
            var curve = NistNamedCurves.GetByName("P-256");
            var signer = new ECDsaSigner();
            signer.Init(false, new ECPublicKeyParameters(curve.Curve.CreatePoint(new BigInteger(1, X), new BigInteger(1, Y)), new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H)));
            return signer.VerifySignature(Fido2HashUtils.BytesToHash(message), new BigInteger(1, rs, 0, 32), new BigInteger(1, rs, 32, 32));
        }

        /// <summary>
        /// Get ECDsa object.
        /// </summary>
        /// <returns>ECDsa</returns>
        public ECDsa GetECDsaObject()
        {
            // The curve is always P-256 here, regardless of Crv.
            return ECDsaExt.GetECDsaPublicKey(X, Y);
        }

        /// <summary>
        /// Get key format.
        /// </summary>
        /// <returns>Key format.</returns>
        public override byte[] GetKeyFormat()
        {
            // Uncompressed SEC1 point: 0x04 followed by X and Y. With 32-byte coordinates this is
            // 65 bytes, the inverse of FromKeyFormat.
            var list = new List<Byte>();
            list.Add(0x04);
            list.AddRange(X);
            list.AddRange(Y);
            return list.ToArray();
        }

        /// <summary>
        /// get EccKey from Key format.
        /// </summary>
        /// <param name="alg">Algorithm</param>
        /// <param name="pkBytes">pkBytes</param>
        /// <returns>EccKey</returns>
        public static EccKey FromKeyFormat(Algorithm alg, byte[] pkBytes)
        {
            if (pkBytes == null)
            {
                throw new ArgumentNullException("pkBytes is null.");
            }
            if (pkBytes.Count() != 65)
            {
                throw new ArgumentException("pkBytes.Length isn't 65.");
            }
            if (pkBytes[0] != 0x04)
            {
                throw new ArgumentException("pkBytes isn't EccKey.");
            }

            // Byte 0 is the 0x04 prefix, bytes 1 to 32 are X and bytes 33 to 64 are Y. Crv and
            // KeyType are not set here.
            return new EccKey(alg, pkBytes.Skip(1).Take(32).ToArray(), pkBytes.Skip(33).Take(32).ToArray());
        }

        /// <summary>
        /// Expects all five labels. A missing entry is not checked here before the value is read.
        /// </summary>
        public static new EccKey FromCbor(CBORObject cbor)
        {
            var key = new EccKey()
            {
                KeyType = cbor[KeyTypeLabel].GetInt(),
                Algorithm = AlgorithmExt.FromCbor(cbor[AlgorithmLabel]),
                Crv = cbor[CrvLabel].GetInt(),
                X = CborObjectExt.GetByteArray(cbor[XLabel]),
                Y = CborObjectExt.GetByteArray(cbor[YLabel])
            };
            return key;
        }

    }
}
