/*
 * Sends a CBOR request and returns the reply, or sends a cancel; retry exceptions are off by
 * default.
 */
using Misaria.Norterel.Fido2.Device.Telem;

namespace Misaria.Norterel.Fido2.Device
{
    public interface ICtapCommunicatable
    {
        CborCommandResponseTelem SendCtapAndReceive(CborPayloadRequestTelem request, bool withRetryException = false);

        void SendCancel();
    }
}
