/*
 * Handles devicePubKey during authentication only; both registration hooks return null. The
 * request is sent only when the caller supplies a DevicePublicKeyAuthRequestModel and the
 * authenticator lists this extension in its reported extensions. The authenticator's output
 * arrives as a byte string holding encoded CBOR, which is decoded and handed to
 * DevicePublicKeyAuthResponseModel.
 */
using Misaria.Norterel.Fido2.Data;
using Misaria.Norterel.Fido2.Device;
using Misaria.Norterel.Fido2.Utils.Cbor;
using Misaria.Norterel.Fido2.Device.Ctap;
using Misaria.Norterel.Fido2.Network.Data;
using PeterO.Cbor;
using System;
using System.Linq;

namespace Misaria.Norterel.Fido2.Extensions.Modules
{
    public class DevicePublicKeyExtension : IFido2ExtensionModule
    {
        public const string ExtensionKey = "devicePubKey";
        public string ExtensionName => ExtensionKey;

        /// <summary>
        /// Two gates apply, and both must pass. A missing or wrongly typed model returns null. So
        /// does a null authenticatorInfo, a null Extensions list, or a list without "devicePubKey",
        /// because the Contains check then is not true.
        /// </summary>
        public CBORObject GetAuthenticateParameter(object extensionParameter, ICtapCommunicatable ctapCommunicator, IDeviceInfoProvider deviceInfoProvider, Ctap2AuthenticatorInfo authenticatorInfo)
        {
            if (extensionParameter == null || !(extensionParameter is DevicePublicKeyAuthRequestModel))
            {
                return null;
            }
            if (authenticatorInfo?.Extensions?.Contains(ExtensionName) != true)
            {
                return null;
            }


            DevicePublicKeyAuthRequestModel attestationRequest = extensionParameter as DevicePublicKeyAuthRequestModel;

            CBORObject devPubKeyMap = CBORObject.NewMap();
            // The attestation preference is sent as its name string, and the formats array is sent
            // as a CBOR array under "attestationFormats".
            devPubKeyMap.Add("attestation", attestationRequest.Attestation.GetName());
            devPubKeyMap.Add("attestationFormats", attestationRequest.AttestationFormats);
            return devPubKeyMap;
        }

        public object GetAuthenticateResponseObject(object extensionParameter, CBORObject authenticateResult)
        {
            if (extensionParameter == null || !(extensionParameter is DevicePublicKeyAuthRequestModel))
            {
                return null;
            }
            if (authenticateResult == null)
            {
                return null;
            }

            // The extension output is a byte string whose content is itself encoded CBOR. It is
            // decoded once more before parsing. Without an authenticator result the method returns
            // null, and the provider omits the key.
            return DevicePublicKeyAuthResponseModel.FromCbor(CBORObject.DecodeFromBytes(authenticateResult.GetByteArray()));
        }

        public CBORObject GetRegisterParameter(DeviceRegisterParameter regPrm, object extensionParameter, ICtapCommunicatable ctapCommunicator, IDeviceInfoProvider deviceInfoProvider, Ctap2AuthenticatorInfo authenticatorInfo)
        {
            // Not supported under registration
            return null;
        }

        public object GetRegisterResponseObject(object extensionParameter, CBORObject registerResult)
        {
            // Not supported under registration
            return null;
        }
    }

    public class DevicePublicKeyAuthRequestModel
    {
        /// <summary>
        /// Uses an empty formats array, so the request carries "attestationFormats" as an empty
        /// CBOR array.
        /// </summary>
        public DevicePublicKeyAuthRequestModel(AttestationConveyancePreference attestation) : this(attestation, new string[0]) { }

        public DevicePublicKeyAuthRequestModel(AttestationConveyancePreference attestation, string[] attestationFormats)
        {
            this.Attestation = attestation;
            this.AttestationFormats = attestationFormats;
        }

        public AttestationConveyancePreference Attestation { get; private set; }
        public string[] AttestationFormats { get; set; }
    }
}
