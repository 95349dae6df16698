/*
 * Groups the channel id, report id and HidSharp device used to reach one USB HID device.
 */
using HidSharp;

namespace Misaria.Norterel.Fido2.Device.Hid
{
    public interface IHidUsbDeviceParameter
    {
        int Cid { get; }
        byte ReportId { get; }
        HidDevice Device { get; }
    }
}
