/*
 * Pairs the detected CTAP type with CTAP2 authenticator info; HidUsbDevice leaves that info null
 * for CTAP1 devices.
 */
using Misaria.Norterel.Fido2.Utils.Object;

namespace Misaria.Norterel.Fido2.Device.Hid
{
    public class CtapAuthenticatorInfo
    {
        public CtapType CtapType { get; set; }
        public Network.Data.Ctap2AuthenticatorInfo AuthenticatorInfo { get; set; }

        public override string ToString()
        {
            return this.ToStringProperties();
        }
    }
}
