/*
 * Connects one HID device to the CTAP command interface. Each request is wrapped as HID telemetry
 * and exchanged through ApduUtils on the channel id the device parameter currently holds. The
 * reply is parsed and turned into either its CBOR response or an exception. Some transient CTAP
 * errors can be raised as Fido2RetryException after a short pause.
 */
using HidSharp;
using log4net;
using Misaria.Norterel.Fido2.Device.Ctap;
using Misaria.Norterel.Fido2.Device.Telem;
using Misaria.Norterel.Fido2.Utils.Encoding;

namespace Misaria.Norterel.Fido2.Device.Hid
{
    public class HidDeviceCtapCommunicator : ICtapCommunicatable, IDeviceInfoProvider
    {
        private IHidUsbDeviceParameter deviceParam;
        public HidDeviceCtapCommunicator(IHidUsbDeviceParameter deviceParam)
        {
            this.deviceParam = deviceParam;
        }

        public string DeviceName => deviceParam?.Device?.GetFriendlyName();

        /// <summary>
        /// A null parameter or device still gives the bare prefix "hid_", because concatenating
        /// null adds nothing.
        /// </summary>
        public string DeviceKey => "hid_" + deviceParam?.Device?.DevicePath;

        public void SendCancel()
        {
            var telem = new EmptyPayloadHidRequestTelem();
            telem.HidCommand = HidCommands.Cancel;

            // ApduUtils.Send reports neither open nor write failures, and no reply is read.
            ApduUtils.Send(deviceParam, telem);
        }

        /// <summary>
        /// withRetryException is passed on, so transient errors can surface as Fido2RetryException
        /// when it is true, and as Fido2Exception otherwise.
        /// </summary>
        public CborCommandResponseTelem SendCtapAndReceive(CborPayloadRequestTelem request, bool withRetryException = false)
        {
            var requestTelem = new CborPayloadHidRequestTelem(request);
            // SendAndReceive waits through KeepAlive messages by default, so the parsed reply is
            // the final one.
            var responseTelem = HidResponseTelem.CreateHidResponseTelem(ApduUtils.SendAndReceive(this.deviceParam, requestTelem));

            return GetCborResponse(responseTelem, withRetryException);
        }

        private CborCommandResponseTelem GetCborResponse(HidResponseTelem responseData, bool withRetryException = false)
        {
            if (responseData is HidErrorCommandResponseTelem)
            {
                CtapResult result = (responseData as HidErrorCommandResponseTelem).GetCtapResult();
                if (withRetryException)
                {
                    switch (result)
                    {
                        case CtapResult.Ctap2ErrKeepaliveCancel:
                        case CtapResult.Ctap1ErrChannelBusy:
                        case CtapResult.Ctap1ErrInvalidSeq:
                            // A cancelled keep-alive, a busy channel and an invalid sequence are
                            // treated as transient: the code pauses 300 ms and then throws the
                            // retry exception. Every other code falls through to Fido2Exception.
                            System.Threading.Thread.Sleep(300);
                            throw new Fido2RetryException("Retry..." + result.ToString());
                        default:
                            break;
                    }
                }
                throw new Fido2Exception("Command error. " + result.ToString());
            }
            else if (!(responseData is HidCborCommandResponseTelem))
            {
                // A null response also ends up here, with nothing after the message prefix.
                throw new Fido2Exception("Response isn't Cbor. " + responseData?.ToString());
            }

            return (responseData as HidCborCommandResponseTelem).CborResponse;
        }
    }
}
