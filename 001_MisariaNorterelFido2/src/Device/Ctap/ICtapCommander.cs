/*
 * Runs registration and authentication on a CTAP device and returns responses directly. It also
 * checks whether each can run, whether a PIN is needed, whether a credential exists and
 * authenticator selection. It is disposable.
 */
using System;
using Misaria.Norterel.Fido2.Network.Data;
using Misaria.Norterel.Fido2.Data;

namespace Misaria.Norterel.Fido2.Device.Ctap
{
    public interface ICtapCommander<TUser> : IDisposable where TUser : PublicKeyCredentialUserEntity, new()
    {
        void WaitRunning();

        RegisterResponse Register(RegisterParameter regParam, PinParameter pin);
        bool CanRegister(RegisterParameter regParam);
        AuthenticateResponse Authenticate(AuthenticateParameter authParam, PinParameter pin);
        bool CanAuthenticate(AuthenticateParameter authParam);
        bool IsRequiredPin();
        void Abort();
        bool IsExistsCredential(string appId, IClientDataGenerator clientDataGenerator, string origin, string rpId, string credentialId);
        bool CheckAuthenticatorSelection();
    }
}
