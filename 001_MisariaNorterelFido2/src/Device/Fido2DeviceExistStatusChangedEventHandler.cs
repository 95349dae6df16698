/*
 * Signature of the event raised when a device's presence changes.
 */
namespace Misaria.Norterel.Fido2.Device
{
    public delegate void Fido2DeviceExistStatusChangedEventHandler(object sender, Fido2DeviceExistsStatusChangedEventArgs e);
}
