/*
 * One authenticator, identified by DeviceKey and typed by CtapType. Register, authenticate, PIN
 * setting and selection are started by Start methods that report through callbacks instead of
 * return values. CanRegister, CanAuthenticate, IsRequiredPin and IsExistsCredential answer
 * directly. The device also exposes HID version, ping and authenticator info queries.
 */
using System;
using Misaria.Norterel.Fido2.Network.Data;
using Misaria.Norterel.Fido2.Data;
using Misaria.Norterel.Fido2.Device.Hid;

namespace Misaria.Norterel.Fido2.Device
{
    public interface IFido2Device<TUser> : IDisposable where TUser : PublicKeyCredentialUserEntity, new()
    {
        string DeviceKey { get; }
        CtapType CtapType { get; }

        void Init();
        void StartRegister(RegisterParameter regParam, Fido2DeviceRegisterCallback<TUser> callback, PinParameter pin);
        bool CanRegister(RegisterParameter regParam);
        void StartAuthenticate(AuthenticateParameter authParam, Fido2DeviceAuthenticateCallback<TUser> callback, PinParameter pin);
        bool CanAuthenticate(AuthenticateParameter authParam);
        string GetHidVersion();
        byte[] Ping(byte[] pingBytes);
        bool IsRequiredPin();
        CtapAuthenticatorInfo GetAuthenticatorInfo();
        void Abort();
        bool IsExistsCredential(string appId, IClientDataGenerator clientDataGenerator, string origin, string rpId, string credentialId);
        void StartSetPin(IPinSettingParameterProvider pinParameterProvider, Fido2DeviceSetPinCallback<TUser> callback);

        void StartAuthenticatorSelection(Fido2DeviceAuthenticatorSelectionCallback<TUser> callback);
    }
}
