/*
 * Base type for attestation statements. It holds the CBOR field names shared by the formats and a
 * factory that picks the concrete statement type from the format string; each subclass supplies
 * its own encoding, display name and signature check.
 */
using PeterO.Cbor;
using Misaria.Norterel.Fido2.Utils.Cbor;
using System;
using System.Security.Cryptography.X509Certificates;

namespace Misaria.Norterel.Fido2.Network.Data
{
    public abstract class AttestationStatement
    {
        protected static readonly string SignatureLabel = "sig";
        protected static readonly string X5CLabel = "x5c";
        protected static readonly string AlgorithmLabel = "alg";

        public abstract CBORObject ToCbor();
        public abstract string GetName();
        public abstract bool VerifyAuthenticatorData(AuthenticatorData authData, byte[] clientDataHash);



        /// <summary>
        /// Only fido-u2f, packed and none produce a statement object; android-safetynet and any
        /// other string return null, so callers must expect a null statement. A null format throws.
        /// </summary>
        public static AttestationStatement Decode(string fmt, CBORObject attStmt)
        {
            if (fmt == null)
            {
                throw new ArgumentNullException("Format is null.");
            }
            else if (fmt == "fido-u2f")
            {
                return FidoU2fAttestationStatement.FromCbor(attStmt);
            }
            else if (fmt == "android-safetynet")
            {
                return null;
            }
            else if (fmt == "packed")
            {
                return PackedAttestationStatement.FromCbor(attStmt);
            }
            else if (fmt == "none")
            {
                return new NoneAttestationStatement();
            }
            else
            {
                return null;
            }
        }
    }
}
