/*
 * CTAP2 command bytes. A member without a value follows the one before it, so GetAssertion is 0x02
 * and GetNextAssertion is 0x08.
 */
namespace Misaria.Norterel.Fido2.Device.Ctap
{
    public enum Ctap2Commands : byte
    {
        MakeCredential = 0x01,
        GetAssertion,
        Cancel,
        GetInfo,
        ClientPIN = 0x06,
        Reset,
        GetNextAssertion,
        AuthenticatorSelection = 0x0B,
    }
}
