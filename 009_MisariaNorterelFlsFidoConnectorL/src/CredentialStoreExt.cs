/*
 * Builds an array of a user's credential descriptors by taking each stored credential's
 * Descriptor, in the order the store returns them.
 */
using Misaria.Norterel.Fido2.Network.Data;
using System.Linq;

namespace Misaria.Norterel.Fls.Fido.Connector.Local
{
    public static class CredentialStoreExt
    {
        public static PublicKeyCredentialDescriptor[] GetDescriptors<TUser>(this ICredentialsStore<TUser> inst, TUser user) where TUser : PublicKeyCredentialUserEntity, new()
        {
            return inst.GetCredentials(user).Select(cred => cred.Descriptor).ToArray();
        }
    }
}
