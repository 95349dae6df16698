/*
 * A request payload tagged with the HID command it is sent under.
 */
using Misaria.Norterel.Fido2.Device.Telem;

namespace Misaria.Norterel.Fido2.Device.Hid
{
    public interface IHidRequestTelem : IRequestTelem
    {
        HidCommands HidCommand { get; set; }
    }
}
