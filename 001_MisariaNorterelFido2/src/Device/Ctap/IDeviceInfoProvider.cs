/*
 * Gives a device's key and its display name.
 */
namespace Misaria.Norterel.Fido2.Device.Ctap
{
    public interface IDeviceInfoProvider
    {
        string DeviceKey { get; }

        string DeviceName { get; }
    }
}
