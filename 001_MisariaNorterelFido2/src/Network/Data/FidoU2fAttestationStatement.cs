/*
 * Holds and checks a fido-u2f attestation statement: a signature plus an x5c certificate chain
 * whose first entry is the attestation certificate. FromCbor and ToCbor convert between that CBOR
 * map and the fields. VerifyAuthenticatorData rebuilds the signed U2F message from the
 * authenticator data and the client data hash, then checks the signature against either the
 * certificate key or the credential key.
 */
using PeterO.Cbor;
using Misaria.Norterel.Fido2.Utils.Cbor;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;


namespace Misaria.Norterel.Fido2.Network.Data
{
    public class FidoU2fAttestationStatement : AttestationStatement
    {
        public byte[] Signature { get; set; }
        public byte[] AttestationCertificate { get; set; }
        public byte[][] CaCertificate { get; set; }

        public FidoU2fAttestationStatement(byte[] sig, byte[] attestnCert, byte[][] caCert)
        {
            Signature = sig;
            AttestationCertificate = attestnCert;
            CaCertificate = caCert;
        }

        public FidoU2fAttestationStatement()
        {
        }

        /// <summary>
        /// The sig and x5c keys are read without a presence check, so both are expected in the map.
        /// </summary>
        public static FidoU2fAttestationStatement FromCbor(CBORObject attStmt)
        {
            var stmt = new FidoU2fAttestationStatement();

            stmt.Signature = attStmt[SignatureLabel].GetByteArray();
            var certs = attStmt[X5CLabel].GetArray(cbor => cbor.GetByteArray());
            // With three certificates, certs[0] becomes AttestationCertificate and CaCertificate
            // holds certs[1] and certs[2]; an empty x5c leaves both fields null.
            if (certs.Length >= 1)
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

            return stmt;
        }

        public override CBORObject ToCbor()
        {
            var ret = CBORObject.NewMap();
            ret[SignatureLabel] = CBORObject.FromObject(Signature);

            // x5c is always written, as an empty array when neither field is set.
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

            return ret;
        }

        public override string GetName()
        {
            return "FIDO U2F Authenticator";
        }

        /// <summary>
        /// authData must carry attested credential data, since both the credential id and the
        /// public key come from it.
        /// </summary>
        public override bool VerifyAuthenticatorData(AuthenticatorData authData, byte[] clientDataHash)
        {
            var pkey = authData.AttestationData.PublicKey;

            var data = new List<byte>();
            // The signed message is the byte 0x00, the RP id hash, the client data hash, the
            // credential id and the public key as returned by GetKeyFormat, in that order; any
            // change in order or content makes a valid signature fail.
            data.Add(0x00);
            data.AddRange(authData.RpIdHash);
            data.AddRange(clientDataHash);
            data.AddRange(authData.AttestationData.CredentialId);
            data.AddRange(pkey.GetKeyFormat());

            CredentialPublicKey verifyingKey = null;
            if (AttestationCertificate != null)
            {
                // The verifying key is built from the certificate's public key bytes, with its
                // algorithm taken from the certificate's key-algorithm string through
                // AlgorithmExt.Decode.
                X509Certificate attestnCert = new X509Certificate(this.AttestationCertificate);
                byte[] attestnKey = attestnCert.GetPublicKey();
                verifyingKey = EccKey.FromKeyFormat(AlgorithmExt.Decode(attestnCert.GetKeyAlgorithm()), attestnKey);
            }
            else
            {
                verifyingKey = pkey;    // Self Attestation
            }

            // Returns the outcome of the signature check on the rebuilt message.
            if (!verifyingKey.VerifySignature(data.ToArray(), Signature))
            {
                return false;
            }

            return true;
        }
    }
}
