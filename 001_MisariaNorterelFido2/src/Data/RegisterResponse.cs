/*
 * Holds the result of a registration and encodes the client data and attestation object into a
 * CBOR map with text keys.
 */
using System.Collections.Generic;
using PeterO.Cbor;
using Misaria.Norterel.Fido2.Network.Data;

namespace Misaria.Norterel.Fido2.Data
{
    public class RegisterResponse
    {
        public string DeviceKey { get; set; }
        public byte[] UserId { get; set; }
        public AttestationObject AttestationObject { get; set; }
        public string ClientDataJson { get; set; }
        public Ctap2AuthenticatorInfo Ctap2AuthenticatorInfo { get; set; }
        public Dictionary<string, object> ExtensionResponse { get; set; }
        public bool IsHybrid { get; set; }

        public virtual CBORObject ToCbor()
        {
            CBORObject resultCbor = CBORObject.NewMap();
            // The client data is stored as its UTF-8 bytes.
            resultCbor["clientDataJSON"] = CBORObject.FromObject(System.Text.Encoding.UTF8.GetBytes(ClientDataJson));
            // The attestation object is first encoded to CBOR bytes and then nested as a byte
            // string, not as a map.
            resultCbor["attestationObject"] = CBORObject.FromObject(AttestationObject.ToCbor().EncodeToBytes());
            return resultCbor;
        }
    }
}
