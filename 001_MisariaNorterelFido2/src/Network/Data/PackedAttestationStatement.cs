/*
 * Holds and checks a packed attestation statement: a signature, an optional x5c chain, an optional
 * algorithm code and an optional ECDAA key id. FromCbor and ToCbor move these between a CBOR map
 * and the properties, and absent optional fields are held as null or Unknown.
 * VerifyAuthenticatorData checks the signature over the re-encoded authenticator data followed by
 * the client data hash. It uses the attestation certificate's key when one is present and the
 * credential's own key otherwise.
 */
using PeterO.Cbor;
using Misaria.Norterel.Fido2.Utils.Cbor;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Misaria.Norterel.Fido2.Network.Data
{
    public class PackedAttestationStatement : AttestationStatement
    {
        protected static readonly string EcdaaKeyIdLabel = "ecdaaKeyId";

        public byte[] Signature { get; set; }
        public byte[] AttestationCertificate { get; set; }
        public byte[][] CaCertificate { get; set; }
        public Algorithm Algorithm { get; set; }

        /// <summary>
        /// optional; Unique identifier of the ECDAA-Issuerpublic key, (taken from FIDO Metadata Service [FIDOMetadataService]),
        /// supporting the the platform’s BasicAttestation with the claimedauthenticator model
        /// </summary>
        public byte[] EcdaaKeyId { get; set; }

        /// <summary>
        /// The algorithm arrives here as a text name decoded by AlgorithmExt.Decode(string), so
        /// "ES256" and the text "-7" both give ES256, and other strings give Unknown.
        /// </summary>
        public PackedAttestationStatement(byte[] sig, byte[] attestnCert, byte[][] caCert, string alg)
        {
            Signature = sig;
            AttestationCertificate = attestnCert;
            CaCertificate = caCert;
            this.Algorithm = AlgorithmExt.Decode(alg);
            EcdaaKeyId = null;
        }

        /// <summary>
        /// Starts with every optional field unset and the algorithm Unknown, the same state
        /// FromCbor produces when the optional fields are absent.
        /// </summary>
        public PackedAttestationStatement()
        {
            Signature = null;
            AttestationCertificate = null;
            CaCertificate = null;
            this.Algorithm = Algorithm.Unknown;
            EcdaaKeyId = null;
        }


        /// <summary>
        /// Same x5c handling as U2F, except that x5c may be absent (self attestation); alg and
        /// ecdaaKeyId are optional.
        /// </summary>
        public static PackedAttestationStatement FromCbor(CBORObject attStmt)
        {
            var stmt = new PackedAttestationStatement();

            // sig is read without a presence check, so it is required; the other fields are
            // optional.
            stmt.Signature = attStmt[SignatureLabel].GetByteArray();
            var certs = attStmt[X5CLabel].GetArray(cbor => cbor.GetByteArray());
            // A null or empty chain leaves both certificate fields null, the self attestation
            // case; otherwise the first entry is the attestation certificate and the rest are
            // intermediates.
            if (certs != null && certs.Length >= 1)
            {
                // Attestation Certification
                stmt.AttestationCertificate = certs[0];
                // Intermediate Certifications
                stmt.CaCertificate = new byte[certs.Length - 1][];
                for (int i = 1; i < certs.Length; i++)
                {
                    stmt.CaCertificate[i - 1] = certs[i];
                }
            }
            else
            {
                stmt.AttestationCertificate = null;
                stmt.CaCertificate = null;
            }

            // alg is read as a CBOR integer; a code missing from the table, such as 100, also
            // yields Unknown, so Unknown does not tell an absent code from an unrecognized one.
            if (attStmt[AlgorithmLabel] != null)
            {
                var algCode = attStmt[AlgorithmLabel].GetInt();
                stmt.Algorithm = AlgorithmExt.Decode(algCode);
            }
            else
            {
                stmt.Algorithm = Algorithm.Unknown;
            }

            if (attStmt[EcdaaKeyIdLabel] != null)
            {
                stmt.EcdaaKeyId = attStmt[EcdaaKeyIdLabel].GetByteArray();
            }
            else
            {
                stmt.EcdaaKeyId = null;
            }

            return stmt;
        }

        public override CBORObject ToCbor()
        {
            var ret = CBORObject.NewMap();
            ret[SignatureLabel] = CBORObject.FromObject(Signature);

            // x5c is always written, so a statement decoded without x5c re-encodes with an empty
            // array.
            var certs = CBORObject.NewArray();
            if (AttestationCertificate != null)
            {
                certs.Add(CBORObject.FromObject(AttestationCertificate));
            }
            if (CaCertificate != null)
            {
                foreach (byte[] cert in CaCertificate)
                {
                    certs.Add(CBORObject.FromObject(cert));
                }
            }
            ret[X5CLabel] = certs;

            // Unknown leaves alg out. Because EncodeToInt writes the first listed code, an ES256
            // statement decoded from -260 re-encodes as -7.
            if (this.Algorithm != Algorithm.Unknown)
            {
                ret[AlgorithmLabel] = CBORObject.FromObject(this.Algorithm.EncodeToInt());
            }

            if (EcdaaKeyId != null)
            {
                ret[EcdaaKeyIdLabel] = CBORObject.FromObject(EcdaaKeyId);
            }

            return ret;
        }

        public override string GetName()
        {
            return "Packed Attestation";
        }

        /// <summary>
        /// The signed data is authData.Encode() followed by clientDataHash, so the check passes
        /// only when Encode reproduces the exact bytes the authenticator signed.
        /// </summary>
        public override bool VerifyAuthenticatorData(AuthenticatorData authData, byte[] clientDataHash)
        {
            var pkey = authData.AttestationData.PublicKey;
            var data = new List<byte>();
            data.AddRange(authData.Encode());
            data.AddRange(clientDataHash);

            CredentialPublicKey verifyingKey = null;
            if (AttestationCertificate != null)
            {
                // The certificate key's algorithm comes from the certificate's key-algorithm
                // string through AlgorithmExt.Decode.
                X509Certificate attestnCert = new X509Certificate(this.AttestationCertificate);
                byte[] attestnKey = attestnCert.GetPublicKey();
                verifyingKey = EccKey.FromKeyFormat(AlgorithmExt.Decode(attestnCert.GetKeyAlgorithm()), attestnKey);
            }
            else
            {
                verifyingKey = pkey;    // Self Attestation
            }

            if (!verifyingKey.VerifySignature(data.ToArray(), Signature))
            {
                return false;
            }

            return true;
        }
    }
}
