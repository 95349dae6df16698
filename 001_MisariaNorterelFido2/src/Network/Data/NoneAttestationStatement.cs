/*
 * Represents the none attestation format, which carries no statement data. It encodes as an empty
 * CBOR map, and its verification always returns true because there is no signature to check.
 */
using Misaria.Norterel.Fido2.Utils.Cbor;
using PeterO.Cbor;

namespace Misaria.Norterel.Fido2.Network.Data
{
    public class NoneAttestationStatement : AttestationStatement
    {
        public NoneAttestationStatement()
        {
        }

        public override CBORObject ToCbor()
        {
            return CBORObject.NewMap();
        }

        public override string GetName()
        {
            return "None Attestation";
        }

        public override bool VerifyAuthenticatorData(AuthenticatorData authData, byte[] clientDataHash)
        {
            return true;
        }
    }
}
