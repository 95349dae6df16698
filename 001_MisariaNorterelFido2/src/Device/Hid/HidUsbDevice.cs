/*
 * Drives one FIDO authenticator over USB HID. Init runs the CTAPHID INIT handshake with a random
 * nonce and stores the allocated channel id and the wink flag. It then picks a CTAP2 or CTAP1
 * commander based on whether the device supports CBOR. Fido2HidDeviceParameter passes the current
 * report id, channel id and device to ApduUtils and to the commanders. Register, authenticate,
 * set-PIN, selection and credential checks each re-run Init under asyncMethodLockObj and start the
 * work on a Task that reports through a callback. The lock is held until the commander's
 * WaitRunning returns. Queries such as CanRegister require an earlier successful Init.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Security.Cryptography;
using log4net;
using HidSharp;
using Misaria.Norterel.Fido2.Utils.Network;
using Misaria.Norterel.Fido2.Utils.Encoding;
using Misaria.Norterel.Fido2.Network.Data;
using Misaria.Norterel.Fido2.Device.Ctap;
using Misaria.Norterel.Fido2.Data;

namespace Misaria.Norterel.Fido2.Device.Hid
{
    public class HidUsbDevice<TUser> : IFido2Device<TUser>, IDeviceInfoProvider  where TUser : PublicKeyCredentialUserEntity , new()
    {
        private static readonly log4net.ILog _Log = LogManager.GetLogger(nameof(HidUsbDevice<TUser>));

        /// <summary>
        /// Reads the owning device's fields on every access instead of copying them. So a channel
        /// id set by a later Init is seen by every commander and ApduUtils call that uses this
        /// parameter.
        /// </summary>
        public class Fido2HidDeviceParameter : IHidUsbDeviceParameter
        {
            HidUsbDevice<TUser> fido2Device;
            public Fido2HidDeviceParameter(HidUsbDevice<TUser> fido2Device)
            {
                this.fido2Device = fido2Device;
            }
            public int Cid => fido2Device.cid;

            public byte ReportId => fido2Device.reportId;

            public HidDevice Device => fido2Device.device;
        }

        private readonly Fido2HidDeviceParameter deviceParam;

        CtapType ctapType;

        private HidDevice device;

        private bool canWink = false;
        /// <summary>
        /// -1 has all 32 bits set, which matches the CTAPHID broadcast channel id used before INIT
        /// allocates a channel.
        /// </summary>
        private int cid = -1;
        /// <summary>
        /// Set only by a successful Init and never cleared afterwards.
        /// </summary>
        private bool initialized = false;
        private byte reportId = 0;
        /// <summary>
        /// Null until Init; each successful Init replaces it with a newly built commander.
        /// </summary>
        private ICtapCommander<TUser> hidCommander;

        /// <summary>
        /// ApduUtils puts the report id at the start of every outgoing HID report.
        /// </summary>
        public HidUsbDevice(byte reportId, HidDevice device)
        {
            if (device == null)
            {
                throw new InvalidOperationException("device is null.");
            }
            this.device = device;
            this.reportId = reportId;

            deviceParam = new HidUsbDevice<TUser>.Fido2HidDeviceParameter(this);
        }

        /// <summary>
        /// Uses the same "hid_" + path form as HidDeviceCtapCommunicator.DeviceKey, so both give
        /// the same key for one device.
        /// </summary>
        public string DeviceKey => device == null ? null : "hid_" + device.DevicePath;

        /// <summary>
        /// False until Init reads this capability from the INIT response.
        /// </summary>
        public bool CanWink
        {
            get
            {
                return this.canWink;
            }
        }

        /// <summary>
        /// Uses the product name, whereas HidDeviceCtapCommunicator reports the friendly name.
        /// </summary>
        public string DeviceName => device.GetProductName();

        public CtapType CtapType { 
            get
            {
                return ctapType;
            }
        }

        public void Init()
        {
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                // Nonce mismatches and unexpected replies share one counter, so three failures of
                // either kind in total end the attempt. For example, mismatch, bad reply, mismatch
                // throws on the third failure.
                int failedCount = 0;
                byte[] returnHidTelemBytes;
                HidResponseTelem returnHidTelem;
                while (true)
                {
                    var requestData = new HidInitializeRequestData();

                    // Eight random bytes become the 64-bit nonce that the device must return in
                    // its INIT response. This ties the reply to this request.
                    byte[] nonceLong = new byte[8];
                    rng.GetBytes(nonceLong);
                    requestData.Nonce = NetworkEndianUtils.ToLong(nonceLong);

                    var telem = new SerializablePayloadHidRequestTelem();
                    telem.HidCommand = HidCommands.Init;
                    telem.PayloadProvider = requestData;

                    // Sent on the current channel id, which is -1 only before the first successful
                    // Init; keep-alive messages are waited through.
                    returnHidTelemBytes = ApduUtils.SendAndReceive(deviceParam, telem);

                    returnHidTelem = HidResponseTelem.CreateHidResponseTelem(returnHidTelemBytes);

                    if (returnHidTelem.HidCommand == HidCommands.Init)
                    {
                        var cmdInitResult = (HidInitCommandResponseTelem)returnHidTelem;
                        if (requestData.Nonce != cmdInitResult.Nonce)
                        {
                            failedCount++;
                            if (failedCount < 3)
                            {
                                _Log.Warn(string.Format("HID Nonce check failed. abort, wait and retry({0}/10).", failedCount));
                                // Abort takes asyncMethodLockObj. Monitor locks are re-entrant, so
                                // this does not deadlock when Init runs inside a Start method that
                                // already holds the lock.
                                Abort();
                                Thread.Sleep(100);
                                _Log.Warn(string.Format("retry start({0}/10).", failedCount));
                                continue;
                            }
                            else
                            {
                                throw new InvalidOperationException("HID Nonce check failed.");
                            }
                        }
                        // From here on, every ApduUtils call through deviceParam uses the
                        // allocated channel.
                        this.cid = cmdInitResult.AllocatedCid;
                        this.canWink = cmdInitResult.CanWink;

                        // A device reporting CBOR capability gets the CTAP2 commander; any other
                        // device is driven with CTAP1 (U2F) messages.
                        if (cmdInitResult.CanCbor)
                        {
                            hidCommander = new Ctap2Commander<TUser>(deviceParam);
                            this.ctapType = CtapType.Ctap2;
                        }
                        else
                        {
                            hidCommander = new Ctap1Commander<TUser>(this.deviceParam);
                            this.ctapType = CtapType.Ctap1;
                        }
                        initialized = true;
                        return;
                    }
                    else
                    {
                        failedCount++;
                        if (failedCount >= 3)
                        {
                            break;
                        }
                        _Log.Warn(string.Format("Bad response. abort, wait and retry({0}/10).", failedCount));
                        Abort();
                        Thread.Sleep(100);
                        _Log.Warn(string.Format("retry start({0}/10).", failedCount));
                    }
                }
                // Reached only after the third non-INIT reply; the raw bytes are logged as hex
                // before the exception is thrown.
                _Log.Warn(string.Format("Invalid response. response.HidCommand:{0}", returnHidTelem.HidCommand));
                _Log.Warn(HexUtils.BytesToString(returnHidTelemBytes));
                throw new InvalidOperationException(string.Format("Invalid response. response.HidCommand:{0}", returnHidTelem.HidCommand));

            }
        }

        public byte[] Ping(byte[] pingBytes)
        {
            var telem = new SimpleBytePayloadHidRequestTelem();
            telem.HidCommand = HidCommands.Ping;
            telem.Payload = pingBytes;

            // keepAliveWait is false, so a KeepAlive reply comes back to this method and ends in
            // the invalid-response exception. Ping does not check initialized and uses whatever
            // channel id is current.
            var result = HidResponseTelem.CreateHidResponseTelem(ApduUtils.SendAndReceive(deviceParam, telem, false));
            if(result.HidCommand== HidCommands.Ping)
            {
                // The device's ping response bytes are returned to the caller.
                return ((HidSimpleBytesCommandResponseTelem)result).MessageResponse;
            }

            throw new InvalidOperationException("Invalid response.");
        }

        public bool IsRequiredPin()
        {
            if(!initialized)
            {
                throw new InvalidOperationException("Not initialized.");
            }


            return hidCommander.IsRequiredPin();
        }

        /// <summary>
        /// FIDO2デバイス情報を返す。
        /// </summary>
        /// <returns></returns>
        public CtapAuthenticatorInfo GetAuthenticatorInfo()
        {
            if (!initialized)
            {
                throw new InvalidOperationException("Not initialized.");
            }

            var info = new CtapAuthenticatorInfo();

            // Only CTAP2 devices report authenticator info; for CTAP1, AuthenticatorInfo stays
            // null.
            if (hidCommander is Ctap2Commander<TUser> ctap2Commander)
            {
                info.AuthenticatorInfo = ctap2Commander.GetInfo(true);
                info.CtapType = CtapType.Ctap2;
            }
            else
            {
                info.CtapType = CtapType.Ctap1;
            }

            return info;
        }

        public void StartRegister(RegisterParameter regParam, Fido2DeviceRegisterCallback<TUser> callback, PinParameter pin = null)
        {
            lock (asyncMethodLockObj)
            {
                Init();  //nonceを指定するため常に実行
                if (!initialized)
                {
                    throw new InvalidOperationException("Not initialized.");
                }

                // The work runs on a thread-pool task. So exceptions, including the
                // platform-attachment rejection, reach the caller through callback.Failed and are
                // never thrown from StartRegister. A null result is reported as Failed with no
                // exception.
                Task.Run(() =>
                {
                    try
                    {
                        if (regParam.CreationOptions.AuthenticatorSelection.AuthenticatorAttachment == AuthenticatorAttachment.Platform)
                        {
                            throw new Fido2NotSupportedException("HID device is not platform device.");
                        }

                        var result = hidCommander.Register(regParam, pin);

                        if (result != null)
                        {
                            // IsHybrid is cleared and DeviceKey is set, so the caller can tell
                            // which attached device produced the credential.
                            result.IsHybrid = false;
                            result.DeviceKey = this.DeviceKey;
                            callback.Succeeded(this, result);
                        }
                        else
                        {
                            callback.Failed(this, null);
                        }
                    }
                    catch (Exception ex)
                    {
                        _Log.Warn("StartRegister device task failed.", ex);
                        callback.Failed(this, ex);
                    }
                });
                // The lock is held until WaitRunning returns, so no other Start call, Abort or
                // Dispose can run before that point.
                hidCommander.WaitRunning();
            }
        }

        public bool CanRegister(RegisterParameter regParam)
        {
            if (!initialized)
            {
                throw new InvalidOperationException("Not initialized.");
            }

            return hidCommander.CanRegister(regParam);
        }

        public bool CanAuthenticate(AuthenticateParameter authParam)
        {
            if (!initialized)
            {
                throw new InvalidOperationException("Not initialized.");
            }

            return hidCommander.CanAuthenticate(authParam);
        }

        public void StartAuthenticate(AuthenticateParameter authParam, Fido2DeviceAuthenticateCallback<TUser> callback, PinParameter pin = null)
        {
            lock (asyncMethodLockObj)
            {
                Init();  //nonceを指定するため常に実行
                if (!initialized)
                {
                    throw new InvalidOperationException("Not initialized.");
                }

                Task.Run(() =>
                {
                    try
                    {
                        // Follows the same task-and-callback pattern as StartRegister, but without
                        // the platform check or the IsHybrid flag.
                        var result = hidCommander.Authenticate(authParam, pin);

                        if (result != null)
                        {
                            result.DeviceKey = this.DeviceKey;
                            callback.Succeeded(this, result);
                        }
                        else
                        {
                            callback.Failed(this, null);
                        }
                    }
                    catch (Exception ex)
                    {
                        _Log.Warn("StartAuthenticate device task failed.", ex);
                        callback.Failed(this, ex);
                    }
                });
                hidCommander.WaitRunning();
            }
        }

        public void StartSetPin(IPinSettingParameterProvider pinParameterProvider, Fido2DeviceSetPinCallback<TUser> callback)
        {
            // This check runs before the lock and before Init, against the commander from an
            // earlier Init. With no earlier Init the commander is null and this throws
            // Fido2NotSupportedException.
            if (!(hidCommander is Ctap2Commander<TUser>))
            {
                throw new Fido2NotSupportedException("Key is not ctap2 key.");
            }

            lock (asyncMethodLockObj)
            {
                Init();  //nonceを指定するため常に実行
                if (!initialized)
                {
                    throw new InvalidOperationException("Not initialized.");
                }

                var ctap2Commander = hidCommander as Ctap2Commander<TUser>;

                // Read synchronously while the lock is held, so an unsupported PIN is thrown to
                // the caller instead of being sent to the callback.
                var authenticatorInfo = ctap2Commander.GetInfo(false);
                if (authenticatorInfo.ClientPin == ClientPinStatus.NotSupported)
                {
                    throw new Fido2NotSupportedException("Not support pin.");
                }

                bool requireOldPin = false;
                // A Required status is passed to SetPin as requireOldPin. NotSupported was already
                // rejected above, so any other status passes false.
                if (authenticatorInfo.ClientPin == ClientPinStatus.Required)
                {
                    requireOldPin = true;
                }

                Task.Run(() =>
                {
                    try
                    {
                        var result = ctap2Commander.SetPin(pinParameterProvider, requireOldPin);

                        if (result)
                        {
                            callback.Succeeded(this, result);
                        }
                        else
                        {
                            callback.Failed(this, null);
                        }
                    }
                    catch (Exception ex)
                    {
                        _Log.Warn("StartSetPin device task failed.", ex);
                        callback.Failed(this, ex);
                    }
                });
                hidCommander.WaitRunning();
            }
        }

        public void StartAuthenticatorSelection(Fido2DeviceAuthenticatorSelectionCallback<TUser> callback)
        {
            lock (asyncMethodLockObj)
            {
                Init();  //nonceを指定するため常に実行
                if (!initialized)
                {
                    throw new InvalidOperationException("Not initialized.");
                }

                Task.Run(() =>
                {
                    try
                    {
                        // Failures, including a false result, are reported through
                        // callback.Failed, as in the other Start methods.
                        var result = hidCommander.CheckAuthenticatorSelection();

                        if (result)
                        {
                            callback.Succeeded(this, result);
                        }
                        else
                        {
                            callback.Failed(this, null);
                        }
                    }
                    catch (Exception ex)
                    {
                        _Log.Warn("StartSetPin device task failed.", ex);
                        callback.Failed(this, ex);
                    }
                });
                hidCommander.WaitRunning();
            }
        }

        public string GetHidVersion()
        {
            if (!initialized)
            {
                throw new InvalidOperationException("Not initialized.");
            }

            var telem = new EmptyPayloadHidRequestTelem();
            telem.HidCommand = HidCommands.Message;

            // Sends an empty Message command without skipping keep-alives. Anything other than a
            // Message reply with SwNoError gives null instead of an exception.
            var responseTelem = HidResponseTelem.CreateHidResponseTelem(ApduUtils.SendAndReceive(deviceParam, telem, false));

            if (!(responseTelem is HidMessageCommandResponseTelem))
            {
                return null;
            }

            HidMessageCommandResponseTelem messageResponse = responseTelem as HidMessageCommandResponseTelem;

            if (messageResponse.ResponseCode != HidResponseStatus.SwNoError)
            {
                return null;
            }

            return Encoding.UTF8.GetString(messageResponse.MessageResponse);
        }

        /// <summary>
        /// Serializes the Init-driven operations, Abort and Dispose, all on this one object.
        /// </summary>
        private object asyncMethodLockObj = new object();
        public void Abort()
        {
            lock (asyncMethodLockObj)
            {
                _Log.Debug("HidUsbDevice.Abort called.");

                // Before the first Init there is no commander, so Abort does nothing.
                hidCommander?.Abort();

                _Log.Debug("HidUsbDevice.Abort finished.");
            }
        }

        public bool IsExistsCredential(string appId, IClientDataGenerator clientDataGenerator, string origin, string rpId, string credentialId)
        {
            lock (asyncMethodLockObj)
            {
                Init();  //nonceを指定するため常に実行
                if (!initialized)
                {
                    throw new InvalidOperationException("Not initialized.");
                }

                // Only commander exceptions are turned into false, so false means either no
                // matching credential or a failed check. Exceptions from Init still propagate.
                try
                {
                    return hidCommander.IsExistsCredential(appId, clientDataGenerator, origin, rpId, credentialId);
                }
                catch (Exception ex)
                {
                    _Log.Warn("StartAuthenticate device task failed.", ex);
                    return false;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// HID streams are opened and closed per call in ApduUtils, so only the commander is
        /// released here. This happens under the lock so that no Start method is partway through
        /// setup.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (asyncMethodLockObj)
                {
                    hidCommander?.Dispose();
                }
            }
        }
    }
}
