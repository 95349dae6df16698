/*
 * Groups a device's key and display name with its CTAP info; ToString lists the properties through
 * the ToStringProperties extension.
 */
using Misaria.Norterel.Fido2.Utils.Object;

namespace Misaria.Norterel.Fido2.Device.Hid
{
    public class DeviceAuthenticatorInfo
    {
        public string DeviceKey { get; set; }
        public string DeviceName { get; set; }

        public CtapAuthenticatorInfo AuthenticatorInfo { get; set; }

        public override string ToString()
        {
            return this.ToStringProperties();
        }
    }
}
