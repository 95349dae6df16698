/*
 * Wraps a RegisterParameter with device-side flags and builds the CTAP2 registration request as a
 * map with integer keys. Keys 1 to 4 (client data hash, rp, user, algorithms) are always written.
 * The exclude list, extensions, options, PIN auth and enterprise attestation are each added only
 * when their condition holds. PinToken and PinProtocol, set through IPinInfoSetable, must be in
 * place before ToCtap2Cbor is called.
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
    public class DeviceRegisterParameter : IPinInfoSetable
    {
        private RegisterParameter regParam;

        public DeviceRegisterParameter(RegisterParameter regParam)
        {
            this.regParam = regParam;
        }

        public PublicKeyCredentialCreationOptions CreationOptions => regParam.CreationOptions;
        public string AppId => regParam.AppId;
        public string Origin => regParam.Origin;
        public IClientDataGenerator ClientDataGenerator => regParam.ClientDataGenerator;

        public bool UserVerification { get; set; }
        public bool ResidentKey { get; set; }

        public byte[] PinToken { get; set; }
        public int PinProtocol { get; set; }

        public CBORObject ToCtap2Cbor(Ctap2AuthenticatorInfo authenticatorInfo, ICtapCommunicatable ctapCommunicator, IDeviceInfoProvider deviceInfoProvider)
        {
            CBORObject result = CBORObject.NewMap();
            string clientDataJson = GetClientDataJson();
            byte[] clientDataJsonHash = Fido2HashUtils.StringToHash(clientDataJson);

            // The hash is computed once and used both here and for the PIN auth.
            result.Add((ushort)1, clientDataJsonHash);
            result.Add((ushort)2, CreationOptions.Rp.ToCbor());
            result.Add((ushort)3, CreationOptions.User.ToCbor());
            {
                CBORObject cbo = CBORObject.NewArray();
                // PubKeyCredParams must be non-null; every entry is encoded in order.
                foreach (var alg in CreationOptions.PubKeyCredParams)
                {
                    cbo.Add(alg.ToCbor());
                }
                result.Add((ushort)4, cbo);
            }
            {
                var exCred = CreationOptions.ExcludeCredentials;
                // A null or empty exclude list leaves key 5 out.
                if (exCred != null && exCred.Length > 0)
                {
                    CBORObject cbo = CBORObject.NewArray();
                    foreach (var cred in exCred)
                    {
                        cbo.Add(cred.ToCbor());
                    }
                    result.Add((ushort)5, cbo);
                }
            }
            if (CreationOptions.Extensions != null)
            {
                // Unlike the assertion path, this call also passes this object itself to the
                // extension provider.
                CBORObject cbo = Fido2ExtensionProvider.GetRegisterExtensionCbor(this, CreationOptions.Extensions, ctapCommunicator, deviceInfoProvider,
                    authenticatorInfo);
                if (cbo != null)
                {
                    result.Add((ushort)6, cbo);
                }
            }
            CBORObject optionCbor = CBORObject.NewMap();
            if (ResidentKey)
            {
                optionCbor["rk"] = CBORObject.FromObject(ResidentKey);
            }
            if (UserVerification)
            {
                optionCbor["uv"] = CBORObject.FromObject(UserVerification);
            }
            // False flags are never written, so key 7 is left out when neither rk nor uv is set.
            if (optionCbor.Count > 0)
            {
                result.Add((ushort)7, optionCbor);
            }
            if (PinToken != null)
            {
                byte[] pinAuth = null;
                // An empty token gives an empty pinAuth instead of an HMAC, and the protocol is
                // still sent. A non-empty token gives the first 16 bytes of the HMAC-SHA-256 of
                // the hash.
                if (PinToken.Length == 0)
                {
                    pinAuth = new byte[] { };
                }
                else
                {
                    using (HMACSHA256 hmac = new HMACSHA256(PinToken))
                    {
                        pinAuth = hmac.ComputeHash(clientDataJsonHash).Take(16).ToArray();
                    }
                }
                result.Add((ushort)8, pinAuth);
                result.Add((ushort)9, PinProtocol);
            }
            // Key 10 with value 2 is added only when Enterprise is preferred and the authenticator
            // reports support. A null support flag counts as false through GetValueOrDefault.
            if (CreationOptions?.AttestationConveyancePreference == AttestationConveyancePreference.Enterprise)
            {
                if (authenticatorInfo.EnterpriseAttestation.GetValueOrDefault())
                {
                    result.Add((ushort)10, 2);
                }
            }

            return result;
        }

        public string GetClientDataJson()
        {
            return regParam.GetClientDataJson();
        }
    }
}
