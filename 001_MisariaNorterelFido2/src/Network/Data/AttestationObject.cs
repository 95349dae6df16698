/*
 * Converts between the attestation object CBOR map and its parts: the format string, the raw
 * authenticator data bytes, the format-specific statement and an enterprise attestation flag, each
 * under a small integer key. Decoding reads the format first because it selects the type that
 * parses key 3. Encoding leaves out the statement and the flag when they carry nothing.
 */
using Misaria.Norterel.Fido2.Utils.Cbor;
using System.Text;
using PeterO.Cbor;

namespace Misaria.Norterel.Fido2.Network.Data
{
    public class AttestationObject
    {
        public AuthenticatorData AuthenticatorData { get; set; }
        public string Format { get; set; }
        public AttestationStatement AttestationStatement { get; set; }
        public bool EnterpriseAttestation { get; set; }


        private static readonly CBORObject FormatLabel = CBORObject.FromObject(1);
        private static readonly CBORObject AuthenticatorDataLabel = CBORObject.FromObject(2);
        private static readonly CBORObject AttestationStatementLabel = CBORObject.FromObject(3);
        // Enterprise Attestation Feature
        private static readonly CBORObject EnterpriseAttestationLabel = CBORObject.FromObject(4);

        public static AttestationObject FromCbor(CBORObject cbor)
        {
            var ao = new AttestationObject();

            // The format must be read before the statement, since AttestationStatement.Decode
            // chooses the statement type from it.
            ao.Format = cbor[FormatLabel].GetString();
            var data = cbor[AuthenticatorDataLabel].GetByteArray();
            ao.AuthenticatorData = AuthenticatorData.Decode(data);
            ao.AttestationStatement = AttestationStatement.Decode(ao.Format, cbor[AttestationStatementLabel]);
            // A missing key 4 leaves the flag false.
            ao.EnterpriseAttestation = cbor[EnterpriseAttestationLabel]?.GetBool() ?? false;

            return ao;
        }

        public CBORObject ToCbor()
        {
            CBORObject cbor = CBORObject.NewMap();
            cbor[FormatLabel] = CBORObject.FromObject(Format);
            cbor[AuthenticatorDataLabel] = CBORObject.FromObject(AuthenticatorData.Encode());
            // Formats that decode to a null statement, such as android-safetynet, produce a map
            // without key 3.
            if (AttestationStatement != null)
            {
                cbor[AttestationStatementLabel] = AttestationStatement.ToCbor();
            }
            // The flag is written only when true, so an object decoded without key 4 re-encodes
            // without it.
            if (EnterpriseAttestation)
            {
                cbor[EnterpriseAttestationLabel] = CBORObject.FromObject(true);
            }

            return cbor;
        }
    }
}
