/*
 * Wraps an AuthenticateParameter with device-side choices and builds the CTAP2 assertion request
 * as a map with integer keys. ToCtap2Cbor hashes the client data JSON once. It then adds the rp
 * id, the hash, the allow list, extensions and options. When a PIN token has been set through
 * IPinInfoSetable, it also adds a PIN auth value and the protocol. PinToken and PinProtocol must
 * therefore be set before ToCtap2Cbor is called.
 */
using PeterO.Cbor;
using Misaria.Norterel.Fido2.Device;
using Misaria.Norterel.Fido2.Device.Ctap;
using Misaria.Norterel.Fido2.Extensions;
using Misaria.Norterel.Fido2.Network.Data;
using Misaria.Norterel.Fido2.Utils.Encoding;
using System.Linq;
using System.Security.Cryptography;

namespace Misaria.Norterel.Fido2.Data
{
    public class DeviceAuthenticateParameter : IPinInfoSetable
    {
        private AuthenticateParameter authParam;

        public DeviceAuthenticateParameter(AuthenticateParameter authParam)
        {
            this.authParam = authParam;
        }

        public PublicKeyCredentialRequestOptions RequestOptions => authParam.RequestOptions;
        public string AppId => authParam.AppId;
        public string Origin => authParam.Origin;

        public bool UserPresence { get; set; }
        public bool UserVerification { get; set; }

        public byte[] PinToken { get; set; }
        public int PinProtocol { get; set; }

        public IClientDataGenerator ClientDataGenerator => authParam.ClientDataGenerator;

        public CBORObject ToCtap2Cbor(Network.Data.Ctap2AuthenticatorInfo authenticatorInfo, ICtapCommunicatable ctapCommunicator, IDeviceInfoProvider deviceInfoProvider)
        {
            CBORObject result = CBORObject.NewMap();
            string clientDataJson = GetClientDataJson();
            // The same hash goes into key 2 and feeds the PIN auth, so both cover the same JSON.
            byte[] clientDataJsonHash = Fido2HashUtils.StringToHash(clientDataJson);

            result.Add((ushort)1, RequestOptions.RpId);
            result.Add((ushort)2, clientDataJsonHash);
            var allowCredentials = RequestOptions.AllowCredentials;
            // A null list leaves the key out, but an empty array still adds an empty allow list.
            if (RequestOptions.AllowCredentials != null)
            {
                CBORObject cbo = CBORObject.NewArray();
                foreach (var cred in allowCredentials)
                {
                    cbo.Add(cred.ToCbor());
                }
                result.Add((ushort)Ctap2RequestKeys.allowList, cbo);
            }
            if (RequestOptions.Extensions != null)
            {
                CBORObject cbo = Fido2ExtensionProvider.GetAuthenticateExtensionCbor(RequestOptions.Extensions, ctapCommunicator, deviceInfoProvider,
                    authenticatorInfo);
                // Key 4 is added only when the provider returns a map.
                if (cbo != null)
                {
                    result.Add((ushort)4, cbo);
                }
            }
            CBORObject optionCbor = CBORObject.NewMap();
            optionCbor["up"] = CBORObject.FromObject(UserPresence);
            bool doUv = false;
            // Required forces uv. Preferred follows the UserVerification flag. Any other value
            // leaves doUv false. uv is written only when true, so a missing key means no
            // verification was asked.
            switch (authParam.RequestOptions.UserVerification)
            {
                case UserVerificationRequirement.Required:
                    doUv = true;
                    break;
                case UserVerificationRequirement.Preferred:
                    doUv = UserVerification;
                    break;
            }
            if (doUv)
            {
                optionCbor["uv"] = CBORObject.FromObject(doUv);
            }
            result.Add((ushort)5, optionCbor);
            // pinAuth is HMAC-SHA-256 of the client data hash keyed by the PIN token, cut to its
            // first 16 bytes. For example, the 32-byte MAC keeps bytes 0 to 15.
            if (PinToken != null)
            {
                byte[] pinAuth = null;
                using (HMACSHA256 hmac = new HMACSHA256(PinToken))
                {
                    pinAuth = hmac.ComputeHash(clientDataJsonHash).Take(16).ToArray();
                }
                result.Add((ushort)6, pinAuth);
                result.Add((ushort)7, PinProtocol);
            }

            return result;
        }

        public string GetClientDataJson()
        {
            return authParam.GetClientDataJson();
        }
    }
}
