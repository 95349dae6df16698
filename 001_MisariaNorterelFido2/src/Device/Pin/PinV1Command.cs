/*
 * Client PIN subcommand numbers. No member has 0x08, so the values jump from 0x07 to 0x09.
 */
namespace Misaria.Norterel.Fido2.Device.Pin
{
    public enum PinV1Command
    {
        Unknown = 0,
        GetRetries = 0x01,
        GetKeyAgreement = 0x02,
        SetPin = 0x03,
        ChangePin = 0x04,
        GetPinToken = 0x05,
        GetPinUvAuthTokenUsingUvWithPermissions = 0x06,
        GetUvRetries = 0x07,
        GetPinUvAuthTokenUsingPinWithPermissions = 0x09,
    }
}
