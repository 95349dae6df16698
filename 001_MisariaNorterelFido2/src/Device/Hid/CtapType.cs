/*
 * The CTAP generation a device speaks; Unknown is zero.
 */
namespace Misaria.Norterel.Fido2.Device.Hid
{
    public enum CtapType
    {
        Unknown = 0,
        Ctap1,
        Ctap2,
    }
}
