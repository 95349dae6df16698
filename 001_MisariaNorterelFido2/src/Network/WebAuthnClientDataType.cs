/*
 * Kind of WebAuthn ceremony for client data; Unknown is the default zero value.
 */
namespace Misaria.Norterel.Fido2.Network
{
    public enum WebAuthnClientDataType
    {
        // 2024.07.12

        Unknown,

        Register,

        Authenticate,
    }
}
