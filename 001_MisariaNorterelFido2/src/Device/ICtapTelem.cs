/*
 * A CTAP2 command with its CBOR data that can be turned into payload bytes.
 */
using Misaria.Norterel.Fido2.Device.Ctap;
using Misaria.Norterel.Fido2.Device.Telem;
using PeterO.Cbor;

namespace Misaria.Norterel.Fido2.Device
{
    public interface ICtapTelem
    {
        byte[] GetPayload();
        Ctap2Commands Ctap2Command { get; set; }
        CBORObject Data { get; set; }
    }
}
