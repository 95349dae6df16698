/*
 * Answers the credProps extension without sending anything to the authenticator. The
 * registration-request hook only records the authenticator info and the registration parameters on
 * the caller's request model. The response hook later reads them back to report whether a resident
 * key was created. The same model instance must pass through both calls in that order.
 * Authentication is not handled.
 */
using Misaria.Norterel.Fido2.Data;
using Misaria.Norterel.Fido2.Device;
using Misaria.Norterel.Fido2.Utils.Cbor;
using Misaria.Norterel.Fido2.Device.Ctap;
using Misaria.Norterel.Fido2.Network.Data;
using PeterO.Cbor;
using log4net;
using Newtonsoft.Json.Linq;

namespace Misaria.Norterel.Fido2.Extensions.Modules
{
    public class CredentialPropertiesExtension : IFido2ExtensionModule
    {
        public const string ExtensionKey = "credProps";
        public string ExtensionName => ExtensionKey;

        private static readonly ILog _Log = LogManager.GetLogger("CredentialPropertiesExtension");

        public CBORObject GetAuthenticateParameter(object extensionParameter, ICtapCommunicatable ctapCommunicator, IDeviceInfoProvider deviceInfoProvider, Ctap2AuthenticatorInfo authenticatorInfo)
        {
            return null;
        }

        public object GetAuthenticateResponseObject(object extensionParameter, CBORObject authenticateResult)
        {
            return null;
        }

        /// <summary>
        /// Returns null even on success, so no CBOR goes to the authenticator and the provider
        /// leaves credProps out of the request map. The values are stashed on the model so
        /// GetRegisterResponseObject can use them later.
        /// </summary>
        public CBORObject GetRegisterParameter(DeviceRegisterParameter regPrm, object extensionParameter, ICtapCommunicatable ctapCommunicator, IDeviceInfoProvider deviceInfoProvider, Ctap2AuthenticatorInfo authenticatorInfo)
        {
            _Log.Debug("GetRegisterParameter called.");
            if (extensionParameter == null || !(extensionParameter is CredentialPropertiesRegisterRequestModel))
            {
                return null;
            }
            CredentialPropertiesRegisterRequestModel crp = (CredentialPropertiesRegisterRequestModel)extensionParameter;
            crp.AuthenticatorInfo = authenticatorInfo;
            crp.RegisterParameter = regPrm;
            return null;
        }

        /// <summary>
        /// Ignores registerResult and derives the answer only from the stashed data. Example:
        /// IsResidentKey true with RegisterParameter.ResidentKey false gives rk false. If
        /// GetRegisterParameter never ran, both values are null, and the comparisons against true
        /// yield false.
        /// </summary>
        public object GetRegisterResponseObject(object extensionParameter, CBORObject registerResult)
        {
            _Log.Debug("GetRegisterResponseObject called.");
            if (extensionParameter == null || !(extensionParameter is CredentialPropertiesRegisterRequestModel))
            {
                return null;
            }
            CredentialPropertiesRegisterRequestModel crp = (CredentialPropertiesRegisterRequestModel)extensionParameter;
            // RK is true if:
            // [1] the device is capable of Resident Key and
            // [2] the request options `residentKey` is true
            return new CredentialPropertiesRegisterResponseModel()
            {
                ResidentKey = crp?.AuthenticatorInfo?.IsResidentKey == true && crp?.RegisterParameter?.ResidentKey == true
            };
        }
    }

    /// <summary>
    /// Acts as a carrier that the caller passes as the credProps value. Its properties are
    /// internal, so only this assembly fills them, during GetRegisterParameter.
    /// </summary>
    public class CredentialPropertiesRegisterRequestModel
    {
        internal Ctap2AuthenticatorInfo AuthenticatorInfo { get; set; }
        internal DeviceRegisterParameter RegisterParameter { get; set; }
    }

    public class CredentialPropertiesRegisterResponseModel : IFido2ExtensionJsonResponseSendable
    {
        public bool ResidentKey { get; set; }

        /// <summary>
        /// Serializes as {"rk": true} or {"rk": false}.
        /// </summary>
        public JObject GetJsonObject()
        {
            var jo = new JObject();
            jo.Add("rk", JToken.FromObject(ResidentKey));
            return jo;
        }
    }
}
