/*
 * Control byte values for a U2F authenticate request; Unknown is zero.
 */
namespace Misaria.Norterel.Fido2.Device.Hid
{
    public enum U2FAuthenticateControlByte : byte
    {
        CheckOnly = 0x07,
        EnforceUserPresenceAndSign = 0x03,
        DontEnforceUserPresenceAndSign = 0x08,
        Unknown = 0,
    }
}
