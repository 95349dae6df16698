/*
 * Holds the result of an assertion and encodes it as a CBOR map with text keys.
 */
using System.Collections.Generic;
using PeterO.Cbor;
using Misaria.Norterel.Fido2.Network.Data;
using Misaria.Norterel.Fido2.Utils.Serialize;

namespace Misaria.Norterel.Fido2.Data
{
    public class AuthenticateResponse
    {
        public string DeviceKey { get; set; }
        public AuthenticatorAssertionResponse AssertionResponse { get; set; }
        public string ClientDataJson { get; set; }
        public Ctap2AuthenticatorInfo Ctap2AuthenticatorInfo { get; set; }
        public Dictionary<string, object> ExtensionResponse { get; set; }

        public virtual CBORObject ToCbor()
        {
            CBORObject resultCbor = CBORObject.NewMap();
            // The client data goes in as its UTF-8 bytes, not as a text string.
            resultCbor["clientDataJSON"] = CBORObject.FromObject(System.Text.Encoding.UTF8.GetBytes(ClientDataJson));
            resultCbor["authenticatorData"] = CBORObject.FromObject(AssertionResponse.AuthenticatorData.Encode());
            // AssertionResponse and ClientDataJson must be non-null here; DeviceKey, authenticator
            // info and extension results are not encoded.
            resultCbor["credentialId"] = CBORObject.FromObject(AssertionResponse.Credential.Id);
            resultCbor["signature"] = CBORObject.FromObject(AssertionResponse.Signature);
            return resultCbor;
        }
    }
}
