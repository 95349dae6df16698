/*
 * Reports a product name for the device used during registration, without sending any extension
 * input to the authenticator. The registration-request hook stores the device-info provider on the
 * caller's model, and the response hook reads the name from it afterwards. Authentication is not
 * handled.
 */
using Misaria.Norterel.Fido2.Data;
using Misaria.Norterel.Fido2.Device;
using Misaria.Norterel.Fido2.Device.Ctap;
using PeterO.Cbor;
using log4net;
using Newtonsoft.Json.Linq;
using System;
using Misaria.Norterel.Fido2.Network.Data;

namespace Misaria.Norterel.Fido2.Extensions.Modules
{
    public class DeviceNameExtension : IFido2ExtensionModule
    {
        public const string ExtensionKey = "ctap-device-product-name";

        /// <summary>
        /// A static, replaceable mapping from a hybrid flag to a display name: true gives
        /// "Smartphone" and false gives "Authenticator". Assigning it changes the mapping for every
        /// caller in the process.
        /// </summary>
        static public Func<bool, string> WebAuthnDeviceNameSolver { get; set; } = (isHybrid) => isHybrid ? "Smartphone" : "Authenticator";

        public string ExtensionName => ExtensionKey;

        private static readonly ILog _Log = LogManager.GetLogger("DeviceNameExtension");

        public CBORObject GetAuthenticateParameter(object extensionParameter, ICtapCommunicatable ctapCommunicator, IDeviceInfoProvider deviceInfoProvider, Ctap2AuthenticatorInfo authenticatorInfo)
        {
            // CBOR format unknown
            return null;
        }

        public object GetAuthenticateResponseObject(object extensionParameter, CBORObject authenticateResult)
        {
            return null;
        }

        /// <summary>
        /// Stores the device-info provider on the request model and returns null, so nothing is
        /// sent to the authenticator for this extension.
        /// </summary>
        public CBORObject GetRegisterParameter(DeviceRegisterParameter regPrm, object extensionParameter, ICtapCommunicatable ctapCommunicator, IDeviceInfoProvider deviceInfoProvider, Ctap2AuthenticatorInfo authenticatorInfo)
        {
            _Log.Debug("GetRegisterParameter called.");
            if (extensionParameter == null || !(extensionParameter is DeviceNameRegisterRequestModel))
            {
                return null;
            }
            ((DeviceNameRegisterRequestModel)extensionParameter).DeviceInfoProvider = deviceInfoProvider;
            // CBOR format unknown
            return null;
        }

        /// <summary>
        /// Reads the name at response time from the stored provider and ignores registerResult. If
        /// the provider was never stored, the result is null and the provider omits this key from
        /// the response.
        /// </summary>
        public object GetRegisterResponseObject(object extensionParameter, CBORObject registerResult)
        {
            _Log.Debug("GetRegisterResponseObject called.");
            if (extensionParameter == null || !(extensionParameter is DeviceNameRegisterRequestModel))
            {
                return null;
            }
            string name = ((DeviceNameRegisterRequestModel)extensionParameter).DeviceInfoProvider?.DeviceName;
            _Log.Debug($"Product name is \"{name}\".");
            return name;
        }
    }

    public class DeviceNameRegisterRequestModel
    {
        internal IDeviceInfoProvider DeviceInfoProvider { get; set; } 
    }
}
