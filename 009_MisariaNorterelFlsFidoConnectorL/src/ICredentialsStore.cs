/*
 * Contract for a per-user credential store, generic over a user type that must be a
 * PublicKeyCredentialUserEntity with a parameterless constructor.
 */
using Misaria.Norterel.Fido2.Network.Data;

namespace Misaria.Norterel.Fls.Fido.Connector.Local
{
    public interface ICredentialsStore<TUser> where TUser : PublicKeyCredentialUserEntity, new()
    {
        bool Register(TUser user, PublicKeyCredential credential);

        PublicKeyCredential[] GetCredentials(TUser user);

        bool RemoveCredential(TUser user, PublicKeyCredential credential);

        bool RemoveUser(TUser user);
    }
}
