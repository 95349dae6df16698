/*
 * Front end over the devices whose Register and Authenticate return responses directly, with a
 * timeout and a wait-if-no-device setting. StatusChanged reports progress. SetPin and
 * GetAuthenticatorInfo take a device key, and GetAuthenticatorInfo lets it default to null.
 */
using System;
using Misaria.Norterel.Fido2.Network.Data;
using Misaria.Norterel.Fido2.Data;
using Misaria.Norterel.Fido2.Device.Hid;

namespace Misaria.Norterel.Fido2.Device
{
    public interface IFido2DeviceManager<TUser> : IDisposable where TUser : PublicKeyCredentialUserEntity, new()
    {
        TimeSpan DeviceTimeout { get; set; }
        bool WaitsIfNoDevice { get; set; }

        event StatusChangedEventHandler StatusChanged;

        RegisterResponse Register(RegisterParameter regParam, PinParameter pin);
        AuthenticateResponse Authenticate(AuthenticateParameter authParam, PinParameter pin);
        void Abort();

        string[] GetVersions();
        bool SetPin(IPinSettingParameterProvider pinParameterProvider, string deviceKey);
        DeviceAuthenticatorInfo[] GetAuthenticatorInfo(string deviceKey = null);
    }
}
