/*
 * Routes each WebAuthn extension input to a pluggable module, selected by the extension's name,
 * and merges what the modules return. A static registry is filled with four built-in modules at
 * type initialization and can be changed later through AddExtensionModule and
 * RemoveExtensionModule under a lock. For registration and for authentication there is one method
 * that builds the CBOR extension map sent to the authenticator. A matching method turns the
 * authenticator's output back into per-extension response objects. Each of these four methods
 * walks the caller's extension dictionary, skips names with no module, and keeps only the non-null
 * results a module returns.
 */
using Misaria.Norterel.Fido2.Data;
using Misaria.Norterel.Fido2.Device;
using Misaria.Norterel.Fido2.Extensions.Modules;
using Misaria.Norterel.Fido2.Device.Ctap;
using PeterO.Cbor;
using Misaria.Norterel.Fido2.Network.Data;
using System;
using System.Collections.Generic;

namespace Misaria.Norterel.Fido2.Extensions
{
    public static class Fido2ExtensionProvider
    {
        /// <summary>
        /// Holds one module per ExtensionName. It is shared process-wide by every caller, so all
        /// reads and writes lock on this dictionary.
        /// </summary>
        static Dictionary<string, IFido2ExtensionModule> extensionModules = new Dictionary<string, IFido2ExtensionModule>();

        /// <summary>
        /// Registers the built-in modules before any method of the class runs. Their ExtensionName
        /// values must differ, because a duplicate makes AddExtensionModule throw, and that would
        /// fail type initialization.
        /// </summary>
        static Fido2ExtensionProvider()
        {
            AddExtensionModule(new HmacSecretExtension());
            AddExtensionModule(new DeviceNameExtension());
            AddExtensionModule(new DevicePublicKeyExtension());
            AddExtensionModule(new CredentialPropertiesExtension());
        }

        /// <summary>
        /// Returns null both for a null name and for a name with no module, so callers treat
        /// unknown extensions as absent rather than as errors. The existence check and the read
        /// happen under the same lock, so a concurrent removal cannot fall between them.
        /// </summary>
        public static IFido2ExtensionModule GetExtensionModule(string extensionName)
        {
            if (extensionName == null)
            {
                return null;
            }
            lock (extensionModules)
            {
                if (!extensionModules.ContainsKey(extensionName))
                    return null;
                return extensionModules[extensionName];
            }
        }

        /// <summary>
        /// Asks each matching module for its registration input and collects the results under the
        /// same key. For example, given {"credProps", "devicePubKey", "foo"}: "foo" has no module,
        /// and the credProps and devicePubKey modules both return null at registration, so nothing
        /// is added and the result is null.
        /// </summary>
        public static CBORObject GetRegisterExtensionCbor(DeviceRegisterParameter regPrm, Dictionary<string, object> extensionParam, ICtapCommunicatable ctapCommunicator, IDeviceInfoProvider deviceInfoProvider, Ctap2AuthenticatorInfo authenticatorInfo = null)
        {
            if (extensionParam == null)
            {
                return null;
            }

            CBORObject extParamMap = CBORObject.NewMap();
            // Set once any module contributes. The method then returns null instead of an empty
            // map, so the caller can leave extensions out of the request entirely.
            bool exParamFlag = false;
            foreach (var e in extensionParam)
            {
                var module = GetExtensionModule(e.Key);
                if (module != null)
                {
                    CBORObject p = module.GetRegisterParameter(regPrm, e.Value, ctapCommunicator, deviceInfoProvider, authenticatorInfo);
                    if (p != null)
                    {
                        extParamMap[e.Key] = p;
                        exParamFlag = true;
                    }
                }
            }

            if (exParamFlag)
            {
                return extParamMap;
            }
            return null;
        }

        /// <summary>
        /// Iterates the caller's request parameters, not the keys of the result, so only requested
        /// extensions can appear in the output. A module still runs when extensionResult is null,
        /// because then childResult is null. This lets credProps and the device-name module answer
        /// from data they stored during the request phase.
        /// </summary>
        public static Dictionary<string, object> GetRegisterResponseExtensionObject(Dictionary<string, object> extensionParam, CBORObject extensionResult = null)
        {
            if (extensionParam == null)
            {
                return null;
            }

            Dictionary<string, object> extObj = new Dictionary<string, object>();

            bool exParamFlag = false;
            foreach (var e in extensionParam)
            {
                var module = GetExtensionModule(e.Key);
                if (module != null)
                {
                    CBORObject childResult = extensionResult?[e.Key];
                    object res = module.GetRegisterResponseObject(e.Value, childResult);
                    if (res != null)
                    {
                        extObj[e.Key] = res;
                        exParamFlag = true;
                    }
                }
            }

            if (exParamFlag)
            {
                return extObj;
            }
            return null;
        }

        /// <summary>
        /// Same merge as the registration variant, without a DeviceRegisterParameter. A null return
        /// means no module produced any authentication input.
        /// </summary>
        public static CBORObject GetAuthenticateExtensionCbor(Dictionary<string, object> extensionParam, ICtapCommunicatable ctapCommunicator, IDeviceInfoProvider deviceInfoProvider, Ctap2AuthenticatorInfo authenticatorInfo = null)
        {
            if (extensionParam == null)
            {
                return null;
            }

            CBORObject extParamMap = CBORObject.NewMap();
            bool exParamFlag = false;
            foreach (var e in extensionParam)
            {
                var module = GetExtensionModule(e.Key);
                if (module != null)
                {
                    CBORObject p = module.GetAuthenticateParameter(e.Value, ctapCommunicator, deviceInfoProvider, authenticatorInfo);
                    if (p != null)
                    {
                        extParamMap[e.Key] = p;
                        exParamFlag = true;
                    }
                }
            }

            if (exParamFlag)
            {
                return extParamMap;
            }
            return null;
        }

        public static Dictionary<string, object> GetAuthenticateResponseExtensionObject(Dictionary<string, object> extensionParam, CBORObject extensionResult = null)
        {
            if (extensionParam == null)
            {
                return null;
            }

            Dictionary<string, object> extObj = new Dictionary<string, object>();

            bool exParamFlag = false;
            foreach (var e in extensionParam)
            {
                var module = GetExtensionModule(e.Key);
                if (module != null)
                {
                    CBORObject childResult = extensionResult?[e.Key];
                    object res = module.GetAuthenticateResponseObject(e.Value, childResult);
                    if (res != null)
                    {
                        extObj[e.Key] = res;
                        exParamFlag = true;
                    }
                }
            }

            if (exParamFlag)
            {
                return extObj;
            }
            return null;
        }

        /// <summary>
        /// A name that is already registered throws instead of replacing the module. To swap in a
        /// different module for an existing name, call RemoveExtensionModule first.
        /// </summary>
        public static void AddExtensionModule(IFido2ExtensionModule module)
        {
            if (module == null)
                throw new ArgumentNullException("module is null.");
            lock (extensionModules)
            {
                string extensionName = module.ExtensionName;
                if (extensionModules.ContainsKey(extensionName))
                    throw new InvalidOperationException("module already registered.");
                extensionModules.Add(extensionName, module);
            }
        }

        /// <summary>
        /// Throws for a null name and for a name that is not registered. Removing a built-in module
        /// makes lookups for that name return null, so the provider then skips that extension.
        /// </summary>
        public static void RemoveExtensionModule(string extensionName)
        {
            if (extensionName == null)
                throw new ArgumentNullException("module is null.");
            lock (extensionModules)
            {
                if (!extensionModules.ContainsKey(extensionName))
                    throw new InvalidOperationException("module not registered.");
                extensionModules.Remove(extensionName);
            }
        }
    }
}
