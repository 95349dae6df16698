/*
 * Drives a CTAP2 authenticator through an ICtapCommunicatable: registering credentials
 * (MakeCredential), getting assertions (GetAssertion), setting or changing the PIN, checking which
 * key the user touched, and silently probing whether a credential already exists. Register and
 * Authenticate share one pattern. They first obtain user verification, either as a FIDO 2.1
 * pinUvAuthToken from built-in UV, as a PIN-based token, or through the plain uv option. They then
 * encode the request, shrink the exclude or allow list when it may be too large, and send it with
 * bounded retries. Some errors restart an outer loop with adjusted flags. The volatile running and
 * aborting flags, guarded by lockObj, allow one operation at a time. Abort, called from another
 * thread, sets aborting, unblocks any pending PIN prompt and sends a cancel. GetInfo results are
 * cached for ten seconds and reused by every operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Misaria.Norterel.Fido2.Data;
using Misaria.Norterel.Fido2.Device.Hid;
using Misaria.Norterel.Fido2.Device.Pin;
using Misaria.Norterel.Fido2.Device.Telem;
using Misaria.Norterel.Fido2.Extensions;
using Misaria.Norterel.Fido2.Network;
using Misaria.Norterel.Fido2.Network.Data;
using Misaria.Norterel.Fido2.Utils;
using Misaria.Norterel.Fido2.Utils.Cbor;
using Misaria.Norterel.Fido2.Utils.Crypto;
using Misaria.Norterel.Fido2.Utils.Encoding;
using PeterO.Cbor;
using log4net;

namespace Misaria.Norterel.Fido2.Device.Ctap
{
    /// <summary>
    /// TUser is the user entity type that assertion responses are parsed into through
    /// AuthenticatorAssertionResponse.FromCbor&lt;TUser&gt;.
    /// </summary>
    public class Ctap2Commander<TUser> : ICtapCommander<TUser>, IDisposable where TUser : PublicKeyCredentialUserEntity, new ()
    {
        private static readonly ILog _Log = LogManager.GetLogger("Ctap2Commander");

        /// <summary>
        /// Comes from the communicator or the device parameter when either implements
        /// IDeviceInfoProvider, and is null otherwise. For that reason every use reads it with ?.
        /// when building exceptions and log text, and it is passed through to the CBOR encoders.
        /// </summary>
        private IDeviceInfoProvider deviceInfoProvider = null;
        private ICtapCommunicatable ctapCommunicator = null;
        /// <summary>
        /// Matched against the Versions list reported by GetInfo. Only authenticators that list it
        /// are sent down the pinUvAuthToken paths.
        /// </summary>
        private const string Fido21Version = "FIDO_2_1";
        /// <summary>
        /// True for the whole body of Register, Authenticate, SetPin and
        /// CheckAuthenticatorSelection. It is volatile because Abort and WaitRunning read it from
        /// other threads without taking lockObj.
        /// </summary>
        private volatile bool running = false;
        /// <summary>
        /// Set only by Abort. It is checked before each transport retry, between credential probes
        /// and around PIN prompts, and it is cleared again at the start and in the finally block of
        /// each operation.
        /// </summary>
        private volatile bool aborting = false;
        /// <summary>
        /// Holds the PIN source only while a PIN prompt may be blocking, so that Abort can call its
        /// Abort method to release the waiting thread.
        /// </summary>
        private volatile IPinAbortable abortTargetPinReturner = null;
        /// <summary>
        /// Last GetInfo result. GetInfo refreshes it, and GetExistCredential reads this field
        /// directly when it encodes its probe requests.
        /// </summary>
        private Ctap2AuthenticatorInfo authenticatorInfo = null;
        /// <summary>
        /// Time at which authenticatorInfo was stored. GetInfo uses it to decide whether the cached
        /// value is still within its ten-second lifetime.
        /// </summary>
        private DateTime? getInfoDate = null;

        /// <summary>
        /// Polls every 10 ms until an operation has started. It gives up silently after 51 polls,
        /// about half a second, and does not tell the caller which of the two happened.
        /// </summary>
        public void WaitRunning()
        {
            var ctr = 0;
            while (!this.running)
            {
                System.Threading.Thread.Sleep(10);
                ctr++;
                if (ctr > 50) break;
            }
        }

        /// <summary>
        /// Seeds the cache with info obtained elsewhere and stamps it as fresh, so GetInfo returns
        /// authInfo without a device round trip for the next ten seconds.
        /// </summary>
        public Ctap2Commander(ICtapCommunicatable ctapCommunicator, Ctap2AuthenticatorInfo authInfo)
            : this(ctapCommunicator)
        {
            this.authenticatorInfo = authInfo;
            this.getInfoDate = DateTime.Now;
        }

        /// <summary>
        /// Serializes the public operations. The running checks both outside and inside the lock
        /// turn a second concurrent call into Fido2AlreadyRunningException instead of leaving it
        /// blocked.
        /// </summary>
        private object lockObj = new object();
        /// <summary>
        /// Guards the GetInfo cache separately, so GetInfo can also be called while holding
        /// lockObj, as Register and Authenticate do.
        /// </summary>
        private object getInfoLockObj = new object();
        /// <summary>
        /// Makes sure only one Abort call at a time performs the set-flag, abort-prompt and cancel
        /// sequence.
        /// </summary>
        private object abortLock = new object();
        /// <summary>
        /// Static, so GetInfo dumps from all instances, which are written on background tasks, do
        /// not interleave in the log.
        /// </summary>
        private static object outputGetInfoLogLock = new object();

        public Ctap2Commander(ICtapCommunicatable ctapCommunicator)
        {
            this.ctapCommunicator = ctapCommunicator;

            // The communicator may also describe the device. Its DeviceKey is then reported in
            // PIN-reset and should-set-PIN exceptions.
            if (ctapCommunicator is IDeviceInfoProvider p)
            {
                this.deviceInfoProvider = p;
            }
        }

        /// <summary>
        /// Builds a HID communicator for the device. A deviceParam that provides device info
        /// replaces any provider taken from that communicator.
        /// </summary>
        public Ctap2Commander(IHidUsbDeviceParameter deviceParam)
            : this(new HidDeviceCtapCommunicator(deviceParam))
        {
            if (deviceParam is IDeviceInfoProvider p)
            {
                this.deviceInfoProvider = p;
            }
        }

        /// <summary>
        /// Registers a credential with retries and fallbacks. Each pass of the outer loop builds a
        /// fresh DeviceRegisterParameter and picks a verification method. A pass restarts only to
        /// drop built-in UV in favour of the PIN, or to shorten the exclude list. Any other failure
        /// is thrown, and the finally block always clears running and aborting.
        /// </summary>
        public RegisterResponse Register(RegisterParameter regParam, PinParameter pin = null)
        {
            // Checked once without the lock so a busy commander fails at once, and again inside
            // the lock because another thread may have set running between the two checks.
            if (this.running) throw new Fido2AlreadyRunningException("Already running.");

            lock (this.lockObj)
            {
                if (this.running) throw new Fido2AlreadyRunningException("Already running.");

                this.aborting = false;
                this.running = true;

                Ctap2AuthenticatorInfo authInfo = null;
                try
                {
                    // GetInfo is served from the cache when it is less than ten seconds old.
                    // Otherwise it costs a device round trip.
                    authInfo = this.GetInfo();
                }
                catch (Exception ex)
                {
                    // The try/finally below has not been entered yet, so running has to be cleared
                    // here or the commander would stay marked busy after a GetInfo failure.
                    this.running = false;
                    _Log.Warn("GetInfo throw ex.", ex);
                    throw;
                }

                // The existing credential is found once before the UV token is requested, and that
                // result is reused if the exclude list later has to be cut. recheckUvOnError
                // records that this happened.
                PublicKeyCredentialDescriptor existKeyDesc = null;
                bool recheckUvOnError = false;

                try
                {
                    if (authInfo != null)
                    {
                        // An authenticator that demands a PIN change cannot register until that is
                        // done, so the caller receives the device key to start the reset flow.
                        if (authInfo.ForcePinChange) throw new Fido2PinResetRequiredException("require reset pin.", this.deviceInfoProvider?.DeviceKey);
                    }

                    // noTokenRequired turns built-in UV off for later passes after it failed.
                    // noPcTokenRequired forces the exclude list to be cut. hasToken records that a
                    // 2.1 token was obtained, which blocks the PIN-only fallback at the end of the
                    // pass.
                    var noTokenRequired = false;
                    var noPcTokenRequired = false;
                    var hasToken = false;

                    var pinCommander = new PinV1Commander(this.ctapCommunicator);
                    // Leaves only by returning a response or by throwing. The continue statements
                    // near the end of the loop start another pass with changed flags.
                    while (true)
                    {
                        var devRegParam = new DeviceRegisterParameter(regParam);

                        var retrySetToken = false;
                        Action retryAction = null;

                        // Passed into Fido2AlreadyRegisteredException. It is set only on the
                        // legacy PIN-token path.
                        var skipAccount = false;
                        if (regParam.CreationOptions.AuthenticatorSelection.UserVerification == UserVerificationRequirement.Required || regParam.CreationOptions.AuthenticatorSelection.UserVerification == UserVerificationRequirement.Preferred)
                        {
                            var isUvOk = false;

                            // Built-in UV is tried first when the authenticator reports it and no
                            // earlier pass has ruled it out.
                            if (authInfo.UserVerification && !noTokenRequired)
                            {
                                //FIDO2.1
                                if (authInfo.Versions.Contains(Fido21Version) && authInfo.PinUvAuthToken && authInfo.PinProtocols != null && authInfo.PinProtocols.Contains(PinV1Commander.PinProtocolVersion))
                                {
                                    // Probes the exclude list with silent assertions before the
                                    // token is requested. The matching descriptor, or null, is
                                    // kept for the list cut further down.
                                    existKeyDesc = this.GetExistCredential(regParam, regParam.CreationOptions.ExcludeCredentials);
                                    recheckUvOnError = true;

                                    while (true)
                                    {
                                        try
                                        {
                                            // The token is limited to makeCredential for this RP
                                            // id, so it cannot be reused for other commands or
                                            // relying parties.
                                            var permissions = (uint)Permissions.makeCredential;
                                            var token = pinCommander.GetPinUvAuthTokenUsingUvWithPermissions(permissions, regParam.CreationOptions.Rp.Id);
                                            devRegParam.PinToken = token;
                                            devRegParam.PinProtocol = PinV1Commander.PinProtocolVersion;
                                            hasToken = true;
                                            break;
                                        }
                                        catch (Fido2UserVerificationException ufvex)
                                        {
                                            // Asks the user to verify again only when the
                                            // authenticator prefers more than one platform attempt
                                            // and still reports UV retries left. Each check
                                            // queries the device for the retry count.
                                            if (authInfo.PreferredPlatformUvAttempts > 1 && pinCommander.GetUvRetries() > 0)
                                            {
                                                continue;
                                            }
                                            else
                                            {
                                                // When the authenticator forbids makeCredential
                                                // permission with a client PIN, the PIN fallback is
                                                // impossible and the UV failure is rethrown to the
                                                // caller.
                                                if (authInfo.NoMcGaPermissionsWithClientPin) throw;
                                                retrySetToken = true;
                                                break;
                                            }
                                        }
                                        catch (Fido2UserVerificationBlockedException ufvbex)
                                        {
                                            // A blocked UV sensor is handled like running out of
                                            // UV attempts: fall back to the PIN if the
                                            // authenticator allows it, otherwise rethrow.
                                            if (authInfo.NoMcGaPermissionsWithClientPin) throw;
                                            retrySetToken = true;
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    // Authenticators without 2.1 token support receive the uv
                                    // option instead, and verify the user while handling the
                                    // MakeCredential command itself.
                                    devRegParam.UserVerification = true;
                                }

                                // isUvOk is false only if the UV attempts ended in the PIN
                                // fallback. The fallback below may still set it to true.
                                isUvOk = !retrySetToken;
                            }
                            else
                            {
                                // With no built-in UV, or with UV turned off after an earlier
                                // failure, the PIN is the only remaining way to verify the user.
                                retrySetToken = true;
                            }

                            if (retrySetToken)
                            {
                                // The PIN is used only when one is set. In any other state nothing
                                // here runs and isUvOk stays false.
                                if (authInfo.ClientPin == ClientPinStatus.Required)
                                {
                                    // Only PIN protocol version PinV1Commander.PinProtocolVersion
                                    // is implemented, so an authenticator that does not list it
                                    // cannot be verified by PIN.
                                    if (authInfo.PinProtocols == null || (authInfo.PinProtocols.Contains(PinV1Commander.PinProtocolVersion) == false)) throw new Fido2PinProtocolNotSupportedException("PinV1 not supported.");

                                    if (pin == null) throw new Fido2PinRequiredException("PinInfo is null.");

                                    //FIDO2.1
                                    if (authInfo.Versions.Contains(Fido21Version) && authInfo.PinUvAuthToken && authInfo.NoMcGaPermissionsWithClientPin == false)
                                    {
                                        // Reads the PIN once. The retry action below captures
                                        // pinStr, so refreshing the token later does not prompt
                                        // the user again.
                                        var pinStr = this.GetPinCode(pin);
                                        var permissions = (uint)Permissions.makeCredential;
                                        var token = pinCommander.GetPinUvAuthTokenUsingPinWithPermissions(pinStr, permissions, regParam.CreationOptions.Rp.Id);
                                        devRegParam.PinToken = token;
                                        devRegParam.PinProtocol = PinV1Commander.PinProtocolVersion;
                                        // Run only after a Ctap2ErrPinAuthInvalid response to a
                                        // request whose exclude list was cut. It requests a new
                                        // token with the same permission and RP id.
                                        retryAction = () =>
                                        {
                                            var retryPermissions = (uint)Permissions.makeCredential;
                                            var retryToken = pinCommander.GetPinUvAuthTokenUsingPinWithPermissions(pinStr, retryPermissions, regParam.CreationOptions.Rp.Id);
                                            devRegParam.PinToken = retryToken;
                                            devRegParam.PinProtocol = PinV1Commander.PinProtocolVersion;
                                        };
                                        hasToken = true;
                                        isUvOk = true;
                                    }
                                    else
                                    {
                                        // Legacy getPinToken path. The retry action calls
                                        // SetPinToken again, which reads PinParameter.Pin a second
                                        // time and so may prompt the user again.
                                        this.SetPinToken(devRegParam, pin);
                                        skipAccount = true;
                                        isUvOk = true;
                                        retryAction = () =>
                                        {
                                            this.SetPinToken(devRegParam, pin);
                                        };
                                    }
                                }
                            }

                            // Preferred verification falls through without UV unless a PIN is
                            // supported but not set, in which case the caller is told to set one.
                            // Required verification with no working method throws.
                            if (!isUvOk)
                            {
                                if (regParam.CreationOptions.AuthenticatorSelection.UserVerification == UserVerificationRequirement.Preferred)
                                {
                                    if (authInfo.ClientPin == ClientPinStatus.NotSet) throw new Fido2ShouldSetPinException("This key supports PIN, so should set PIN.", this.deviceInfoProvider?.DeviceKey);
                                }
                                else
                                {
                                    throw new Fido2NotSupportedException("Key not support UserVerification.");
                                }
                            }
                        }
                        else
                        {
                            // A DummyPinParameter together with non-required UV marks the touch
                            // probe from CheckTraditionalAuthenticatorSelection. In that case an
                            // empty pinAuth is sent whenever the PIN status is Required or NotSet.
                            if (pin is DummyPinParameter)
                            {
                                if (authInfo.ClientPin == ClientPinStatus.Required || authInfo.ClientPin == ClientPinStatus.NotSet)
                                {
                                    devRegParam.PinToken = new byte[0];
                                    devRegParam.PinProtocol = PinV1Commander.PinProtocolVersion;
                                }
                            }
                        }

                        if (regParam.CreationOptions.AuthenticatorSelection.RequireResidentKey)
                        {
                            // A resident key is requested only after the authenticator has
                            // reported that it supports them. Otherwise the request stops here,
                            // before any command is sent.
                            if (authInfo.IsResidentKey == false) throw new Fido2NotSupportedException("Key not support ResidentKey.");

                            devRegParam.ResidentKey = true;
                        }

                        var requestTelem = new CborPayloadRequestTelem();
                        requestTelem.Ctap2Command = Ctap2Commands.MakeCredential;
                        // The encoder takes authInfo and the communicator, so the same parameter
                        // can encode differently depending on the device it is sent to.
                        requestTelem.Data = devRegParam.ToCtap2Cbor(authInfo, this.ctapCommunicator, this.deviceInfoProvider);
                        var dataBytes = requestTelem.Data.EncodeToBytes();
                        var cutCredential = false;
                        // Cuts the exclude list when an earlier pass hit Ctap2ErrLimitExceeded, or
                        // when the estimated message size exceeds MaxMsgSize. For example, a
                        // 1900-byte CBOR body estimates to (1900 + 64) * 9 / 8 = 2209, which is
                        // above a MaxMsgSize of 2048.
                        if (noPcTokenRequired || (authInfo.MaxMsgSize > 0 && this.GetTelegramLengthEstimate(dataBytes.Length) > authInfo.MaxMsgSize))
                        {
                            _Log.Debug("dataBytes too long. Cut excludeList.");
                            PublicKeyCredentialDescriptor descriptor;
                            // Reuses the probe made before UV when there was one. Otherwise the
                            // probe runs now, after verification.
                            if (recheckUvOnError)
                            {
                                descriptor = existKeyDesc;
                            }
                            else
                            {
                                descriptor = this.GetExistCredential(regParam, regParam.CreationOptions.ExcludeCredentials);
                            }
                            // The cut list keeps only the descriptor the authenticator recognised,
                            // so an existing registration still produces
                            // Ctap2ErrCredentialExcluded. With no match the list is sent empty.
                            if (descriptor != null)
                            {
                                devRegParam.CreationOptions.ExcludeCredentials = new PublicKeyCredentialDescriptor[] { descriptor };
                            }
                            else
                            {
                                devRegParam.CreationOptions.ExcludeCredentials = new PublicKeyCredentialDescriptor[0];
                            }
                            // The parameter object changed, so the CBOR is encoded again. The
                            // estimate is not checked a second time.
                            requestTelem.Data = devRegParam.ToCtap2Cbor(authInfo, this.ctapCommunicator, this.deviceInfoProvider);
                            cutCredential = true;

                            _Log.Debug(HexUtils.BytesToString(requestTelem.Data.EncodeToBytes()));
                        }

                        // These counters and flags are reset on every pass of the outer loop,
                        // while tokenRetried stays within the current pass.
                        var retryCount = 0;
                        var retryUvAccount = 0;
                        var retryNoPc = false;
                        var retryCutList = false;
                        var tokenRetried = false;
                        CborCommandResponseTelem responseTelem;
                        while (true)
                        {
                            try
                            {
                                // withRetryException: true makes the communicator report retryable
                                // transport conditions as Fido2RetryException instead of returning
                                // them.
                                responseTelem = this.ctapCommunicator.SendCtapAndReceive(requestTelem, withRetryException: true);
                            }
                            catch (Fido2RetryException fre)
                            {
                                // Resends up to three times, but never while an abort is pending,
                                // so Abort is not undone by a retry.
                                if (retryCount < 3 && !this.aborting)
                                {
                                    retryCount++;
                                    _Log.Debug($"Result is Ctap2ErrKeepaliveCancel. retry....({retryCount}/3)");
                                    continue;
                                }
                                else
                                {
                                    throw;
                                }
                            }

                            var result = responseTelem.GetCtapResult();
                            // The authenticator found one of the excluded credentials. This is
                            // reported as already registered whatever verification path was used.
                            if (result == CtapResult.Ctap2ErrCredentialExcluded) throw new Fido2AlreadyRegisteredException("already registered.", skipAccount);

                            if (result == CtapResult.Success)
                            {
                                break;
                            }
                            else if (result == CtapResult.Ctap2ErrOperationDenied && devRegParam.UserVerification && !(pin is DummyPinParameter))
                            {
                                // Denied with the uv option: the same request is sent again. The
                                // third denial falls back to the PIN if a PIN is set and a
                                // PinParameter was given, and throws otherwise.
                                _Log.Warn("UserVerification failed.(Ctap2ErrOperationDenied)");
                                retryUvAccount++;
                                if (retryUvAccount < 3) continue;
                                else if (pin != null && authInfo.ClientPin == ClientPinStatus.Required)
                                {
                                    retryNoPc = true;
                                    break;
                                }
                                else throw new Fido2UserVerificationException("UserVerification failed.");
                            }
                            else if (result == CtapResult.Ctap2ErrPinRequired && devRegParam.UserVerification && !(pin is DummyPinParameter))
                            {
                                // Ctap2ErrPinRequired with the uv option goes straight to the PIN
                                // fallback if possible, with no resend.
                                _Log.Warn("UserVerification failed.(Ctap2ErrPinRequired)");
                                if (pin != null && authInfo.ClientPin == ClientPinStatus.Required)
                                {
                                    retryNoPc = true;
                                    break;
                                }
                                else throw new Fido2UserVerificationException("UserVerification failed.");
                            }
                            else if (result == CtapResult.Ctap2ErrLimitExceeded && !noPcTokenRequired)
                            {
                                //cut excludeList and retry.
                                retryCutList = true;
                                // The authenticator rejected the list size. The next pass forces
                                // the cut. Once the cut has been forced, a second LimitExceeded is
                                // not caught here and falls to the generic exception.
                                break;
                            }
                            else if (result == CtapResult.Ctap2ErrPinAuthInvalid && cutCredential && tokenRetried == false && retryAction != null)
                            {
                                // Refreshes the token once, and only after a cut list and on a
                                // path that built a retryAction. The request is then encoded again
                                // and the while loop resends it.
                                retryAction();
                                requestTelem.Data = devRegParam.ToCtap2Cbor(authInfo, this.ctapCommunicator, this.deviceInfoProvider);
                                tokenRetried = true;
                            }
                            else
                            {
                                // Every other result code is reported together with the raw result
                                // byte and the response body.
                                throw new Fido2CtapResultException($"ResultCode isn't Ok. {result.ToString()}({responseTelem?.ResultCode})/{responseTelem?.Response}", result);
                            }
                        }

                        // Starts a PIN-only pass. It happens only once, and only when no 2.1 token
                        // was obtained in this or an earlier pass.
                        if (retryNoPc && noTokenRequired == false && hasToken == false)
                        {
                            noTokenRequired = true;
                            continue;
                        }
                        else if (retryCutList)
                        {
                            // The next pass cuts the exclude list, whatever the size estimate.
                            noPcTokenRequired = true;
                            continue;
                        }
                        else
                        {
                            var response = new RegisterResponse();
                            response.UserId = regParam.CreationOptions.User.Id;
                            // The attestation object is parsed from the raw CBOR response body,
                            // and the client data JSON is generated again from regParam for the
                            // caller.
                            response.AttestationObject = AttestationObject.FromCbor(responseTelem.Response);
                            response.ClientDataJson = regParam.GetClientDataJson();
                            response.Ctap2AuthenticatorInfo = authInfo;

                            var credentialId = response.AttestationObject.AuthenticatorData.AttestationData.CredentialId;

                            // Extension outputs are decoded from the authenticator-data bytes when
                            // present. Otherwise the provider is still called with null, so it can
                            // build results for the requested extensions.
                            if (response.AttestationObject.AuthenticatorData.Extensions != null)
                            {
                                response.ExtensionResponse = Fido2ExtensionProvider.GetRegisterResponseExtensionObject(devRegParam.CreationOptions.Extensions, CBORObject.DecodeFromBytes(response.AttestationObject.AuthenticatorData.Extensions));
                            }
                            else
                            {
                                response.ExtensionResponse = Fido2ExtensionProvider.GetRegisterResponseExtensionObject(devRegParam.CreationOptions.Extensions, null);
                            }

                            return response;
                        }
                    }
                }
                finally
                {
                    // Runs on every exit, including exceptions, so a failed registration never
                    // leaves the commander marked busy or aborting.
                    this.aborting = false;
                    this.running = false;
                }
            }
        }

        /// <summary>
        /// Estimates the encoded size of a request: 64 bytes are added to the CBOR length, then a
        /// ninth is added with integer division. For example, 1000 becomes 1064 * 9 / 8 = 1197.
        /// </summary>
        private int GetTelegramLengthEstimate(int cborLen)
        {
            var len = cborLen + 64;
            return len * 9 / 8;
        }

        /// <summary>
        /// Adapts registration parameters to the shared probe, using the RP id from the creation
        /// options.
        /// </summary>
        private PublicKeyCredentialDescriptor GetExistCredential(RegisterParameter regPrm, PublicKeyCredentialDescriptor[] descriptors)
        {
            return this.GetExistCredential(regPrm.AppId, regPrm.ClientDataGenerator, regPrm.Origin, regPrm.CreationOptions.Rp.Id, descriptors);
        }

        /// <summary>
        /// Adapts assertion parameters to the shared probe, using the RP id from the request
        /// options.
        /// </summary>
        private PublicKeyCredentialDescriptor GetExistCredential(AuthenticateParameter authPrm, PublicKeyCredentialDescriptor[] descriptors)
        {
            return this.GetExistCredential(authPrm.AppId, authPrm.ClientDataGenerator, authPrm.Origin, authPrm.RequestOptions.RpId, descriptors);
        }

        /// <summary>
        /// Finds which descriptor the authenticator holds by sending one silent GetAssertion per
        /// descriptor, with user presence and verification both off. Each descriptor is tried with
        /// its transports and then without them. The original descriptor is returned for the first
        /// Success. Null means no match, an empty list, or an abort.
        /// </summary>
        private PublicKeyCredentialDescriptor GetExistCredential(string appId, IClientDataGenerator clientDataGenerator, string origin, string rpId, PublicKeyCredentialDescriptor[] descriptors)
        {
            // Null or empty input means there is nothing to probe, so no command is sent.
            if (descriptors == null || descriptors.Length == 0) return null;

            var authParam = new AuthenticateParameter();
            authParam.AppId = appId;
            authParam.ClientDataGenerator = clientDataGenerator;
            authParam.Origin = origin;
            authParam.RequestOptions = new PublicKeyCredentialRequestOptions();
            authParam.RequestOptions.RpId = rpId;
            //Challenge is not check by keys.
            authParam.RequestOptions.Challenge = new byte[] { 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42 };
            // A short fixed timeout and Discouraged UV keep the probe silent. The user is not
            // asked to touch the key or verify.
            authParam.RequestOptions.Timeout = 1000;
            authParam.RequestOptions.Extensions = null;
            authParam.RequestOptions.UserVerification = UserVerificationRequirement.Discouraged;

            foreach (var descriptor in descriptors)
            {
                for (var i = 0; i < 2; i++)
                {
                    PublicKeyCredentialDescriptor descriptorWork;

                    // The second try drops the transports, so a descriptor is not missed just
                    // because its transport list does not match this device.
                    if (i == 0)
                    {
                        descriptorWork = descriptor;
                    }
                    else
                    {
                        //transport unmatch test.
                        descriptorWork = new PublicKeyCredentialDescriptor() { Id = descriptor.Id, Type = descriptor.Type, Transports = null };
                    }
                    try
                    {
                        // authParam is shared across the loop, and only its allow list changes, so
                        // each probe names exactly one credential.
                        authParam.RequestOptions.AllowCredentials = new PublicKeyCredentialDescriptor[] { descriptorWork };

                        var devAuthParam = new DeviceAuthenticateParameter(authParam);
                        devAuthParam.UserPresence = false;
                        devAuthParam.UserVerification = false;

                        var requestTelem = new CborPayloadRequestTelem();
                        requestTelem.Ctap2Command = Ctap2Commands.GetAssertion;
                        // Encoded with the cached authenticatorInfo field, which GetInfo fills in
                        // before Register and Authenticate call this method.
                        requestTelem.Data = devAuthParam.ToCtap2Cbor(this.authenticatorInfo, this.ctapCommunicator, this.deviceInfoProvider);

                        // With withRetryException false, retryable conditions are not reported as
                        // Fido2RetryException, and any exception falls into the catch below.
                        var responseTelem = this.ctapCommunicator.SendCtapAndReceive(requestTelem, withRetryException: false);

                        var ctapResult = responseTelem.GetCtapResult();
                        if (ctapResult == CtapResult.Success)
                        {
                            _Log.Debug("Registered descriptor found.");
                            // Returns the descriptor as given, with its transports, even when only
                            // the transport-less copy matched.
                            return descriptor;
                        }
                        else
                        {
                            _Log.Debug($"Key search response:{ctapResult}" + (i == 0 ? " (with transports)" : " (without transports)"));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Probe failures are logged and treated as no match, so the search goes on
                        // with the next try or descriptor.
                        _Log.Debug("KeySearch failed.", ex);
                    }
                }
                // An abort is noticed only after both tries for the current descriptor have
                // finished.
                if (aborting) return null;
            }
            return null;
        }

        /// <summary>
        /// Obtains a legacy PIN token through getPinToken and stores it with the protocol version
        /// on any IPinInfoSetable, which both device parameter types are used as here. It prompts
        /// through GetPinCode on every call.
        /// </summary>
        private void SetPinToken(IPinInfoSetable pinInfo, PinParameter pin)
        {
            var pinStr = GetPinCode(pin);

            var pinV1Commander = new PinV1Commander(this.ctapCommunicator);
            pinInfo.PinToken = pinV1Commander.GetPinToken(pinStr);
            pinInfo.PinProtocol = PinV1Commander.PinProtocolVersion;
        }

        /// <summary>
        /// Reads the PIN from the PinParameter while keeping it abortable. Whatever happens, the
        /// result is either a non-null PIN or an exception: Fido2PinRequiredException for a null
        /// parameter, and Fido2AbortException for an abort or a failed read.
        /// </summary>
        private string GetPinCode(PinParameter pin)
        {
            if (pin == null) throw new Fido2PinRequiredException("PinInfo is null.");
            if (this.aborting)
            {
                throw new Fido2AbortException("Aborted.");
            }

            // Published so that Abort, running on another thread, can release a PIN source that
            // blocks while waiting for input.
            if (pin.PinReturner is IPinAbortable a)
            {
                this.abortTargetPinReturner = a;
                _Log.Debug($"abortTargetPinReturner is set on GetPinCode.");
            }

            string pinStr = null;
            try
            {
                // Reading Pin may block on user input or throw. A thrown exception is logged here,
                // and the finally block turns it into an abort.
                pinStr = pin.Pin;
            }
            catch (Exception pex)
            {
                _Log.Warn("Get pin failed.", pex);
            }
            finally
            {
                // Cleared on every exit so a later Abort does not reach a prompt that has already
                // finished.
                this.abortTargetPinReturner = null;
                _Log.Debug($"abortTargetPinReturner is reset on GetPinCode.");
                // Throwing from finally replaces any exception that was in flight, so callers see
                // only Fido2AbortException for a failed or aborted PIN read.
                if (pinStr == null)
                {
                    throw new Fido2AbortException("Aborted(PinParameter.Pin failed).");
                }
                else if (this.aborting)
                {
                    throw new Fido2AbortException("Aborted.");
                }
            }

            return pinStr;
        }

        /// <summary>
        /// Gets an assertion using the same verification and retry scheme as Register. It differs
        /// in four ways: it falls back to dropping hmac-secret after vendor or extension errors,
        /// edits the allow list directly in the CBOR map, reports missing credentials as not
        /// registered, and does not ask for a PIN to be set when UV is only preferred.
        /// </summary>
        public AuthenticateResponse Authenticate(AuthenticateParameter authParam, PinParameter pin = null)
        {
            if (this.running) throw new Fido2AlreadyRunningException("Already running.");
            lock (this.lockObj)
            {
                if (this.running) throw new Fido2AlreadyRunningException("Already running.");

                this.aborting = false;
                this.running = true;

                Ctap2AuthenticatorInfo authInfo = null;
                try
                {
                    authInfo = this.GetInfo();
                }
                catch (Exception ex)
                {
                    // The try/finally below has not been entered yet, so running must be cleared
                    // here to keep the commander usable.
                    this.running = false;
                    _Log.Warn("GetInfo failed.", ex);
                    throw;
                }

                // Filled by the probe before UV and reused if the allow list is cut later.
                PublicKeyCredentialDescriptor existKeyDesc = null;
                bool recheckUvOnError = false;

                try
                {
                    if (authInfo != null)
                    {
                        if (authInfo.ForcePinChange) throw new Fido2PinResetRequiredException("require reset pin.", this.deviceInfoProvider?.DeviceKey);
                    }

                    // cutAllowListRequired plays the role of Register's noPcTokenRequired for list
                    // cutting. Here noPcTokenRequired instead means that hmac-secret must be
                    // dropped.
                    var noTokenRequired = false;
                    var noPcTokenRequired = false;
                    var cutAllowListRequired = false;
                    var hasToken = false;

                    var pinCommander = new PinV1Commander(this.ctapCommunicator);
                    while (true)
                    {
                        var devAuthParam = new DeviceAuthenticateParameter(authParam);
                        // Set after a vendor or extension error on an earlier pass, so this pass
                        // is sent without the hmac-secret extension.
                        if (noPcTokenRequired)
                        {
                            devAuthParam.RequestOptions.Extensions.Remove("hmac-secret");
                        }

                        var retrySetToken = false;
                        Action retryAction = null;

                        if (authParam.RequestOptions.UserVerification == UserVerificationRequirement.Required || authParam.RequestOptions.UserVerification == UserVerificationRequirement.Preferred)
                        {
                            //Support UserVerification?
                            var isUvOk = false;
                            if (authInfo.UserVerification && !noTokenRequired)
                            {
                                //FIDO2.1
                                if (authInfo.Versions.Contains(Fido21Version) && authInfo.PinUvAuthToken && authInfo.PinProtocols != null && authInfo.PinProtocols.Contains(PinV1Commander.PinProtocolVersion))
                                {
                                    // Probes the allow list before the UV token is requested, so
                                    // the list cut below needs no probe after verification.
                                    existKeyDesc = this.GetExistCredential(authParam, authParam.RequestOptions.AllowCredentials);
                                    recheckUvOnError = true;

                                    while (true)
                                    {
                                        try
                                        {
                                            // The token is limited to getAssertion for this RP id.
                                            var permissions = (uint)Permissions.getAssertion;
                                            var token = pinCommander.GetPinUvAuthTokenUsingUvWithPermissions(permissions, devAuthParam.RequestOptions.RpId);
                                            devAuthParam.PinToken = token;
                                            devAuthParam.PinProtocol = PinV1Commander.PinProtocolVersion;
                                            hasToken = true;
                                            break;
                                        }
                                        catch (Fido2UserVerificationException ufvex)
                                        {
                                            // UV is tried again only while the authenticator
                                            // prefers more than one platform attempt and the
                                            // device still reports UV retries left.
                                            if (authInfo.PreferredPlatformUvAttempts > 1 && pinCommander.GetUvRetries() > 0)
                                            {
                                                continue;
                                            }
                                            else
                                            {
                                                // When the authenticator forbids getAssertion
                                                // permission with a client PIN, the UV failure
                                                // cannot fall back to the PIN and is rethrown.
                                                if (authInfo.NoMcGaPermissionsWithClientPin) throw;
                                                retrySetToken = true;
                                                break;
                                            }
                                        }
                                        catch (Fido2UserVerificationBlockedException ufvbex)
                                        {
                                            // A blocked UV sensor leads to the same PIN fallback
                                            // or rethrow as running out of attempts.
                                            if (authInfo.NoMcGaPermissionsWithClientPin) throw;
                                            retrySetToken = true;
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    // Without 2.1 token support, the uv option asks the
                                    // authenticator to verify the user during GetAssertion.
                                    devAuthParam.UserVerification = true;
                                }
                                isUvOk = !retrySetToken;
                            }
                            else
                            {
                                // No built-in UV, or UV turned off after an earlier failure: only
                                // the PIN can verify the user.
                                retrySetToken = true;
                            }

                            if (retrySetToken)
                            {
                                if (authInfo.ClientPin == ClientPinStatus.Required)
                                {
                                    // Only PinV1Commander.PinProtocolVersion is implemented, so an
                                    // authenticator that does not list it cannot be verified by
                                    // PIN.
                                    if (authInfo.PinProtocols == null || (authInfo.PinProtocols.Contains(PinV1Commander.PinProtocolVersion) == false)) throw new Fido2PinProtocolNotSupportedException("PinV1 not supported.");

                                    if (pin == null) throw new Fido2PinRequiredException("PinInfo is null.");

                                    //FIDO2.1
                                    if (authInfo.Versions.Contains(Fido21Version) && authInfo.PinUvAuthToken && authInfo.NoMcGaPermissionsWithClientPin == false)
                                    {
                                        // The PIN is read once and captured by the retry action,
                                        // so refreshing the token does not prompt again.
                                        var pinStr = this.GetPinCode(pin);
                                        var permissions = (uint)Permissions.getAssertion;
                                        var token = pinCommander.GetPinUvAuthTokenUsingPinWithPermissions(pinStr, permissions, devAuthParam.RequestOptions.RpId);
                                        devAuthParam.PinToken = token;
                                        devAuthParam.PinProtocol = PinV1Commander.PinProtocolVersion;
                                        retryAction = () =>
                                        {
                                            var retryPermissions = (uint)Permissions.getAssertion;
                                            var retryToken = pinCommander.GetPinUvAuthTokenUsingPinWithPermissions(pinStr, retryPermissions, devAuthParam.RequestOptions.RpId);
                                            devAuthParam.PinToken = retryToken;
                                            devAuthParam.PinProtocol = PinV1Commander.PinProtocolVersion;
                                        };
                                        hasToken = true;
                                        isUvOk = true;
                                    }
                                    else
                                    {
                                        // Legacy PIN token path. Its retry action reads the PIN
                                        // again through SetPinToken.
                                        this.SetPinToken(devAuthParam, pin);
                                        isUvOk = true;

                                        retryAction = () =>
                                        {
                                            this.SetPinToken(devAuthParam, pin);
                                        };
                                    }
                                }
                            }
                            // Preferred UV without a working method carries on unverified, with no
                            // should-set-PIN check.
                            if (!isUvOk)
                            {
                                if (authParam.RequestOptions.UserVerification != UserVerificationRequirement.Preferred)
                                {
                                    throw new Fido2NotSupportedException("Key not support UserVerification.");
                                }
                            }
                        }

                        // Presence is always requested for a real assertion, unlike the silent
                        // probes in GetExistCredential.
                        devAuthParam.UserPresence = true;

                        var requestTelem = new CborPayloadHidRequestTelem();
                        requestTelem.Ctap2Command = Ctap2Commands.GetAssertion;
                        requestTelem.Data = devAuthParam.ToCtap2Cbor(authInfo, this.ctapCommunicator, this.deviceInfoProvider);
                        var dataBytes = requestTelem.Data.EncodeToBytes();

                        CBORObject allowList = null;
                        var cutAllowList = false;
                        // Cuts the allow list when an earlier pass hit Ctap2ErrLimitExceeded, or
                        // when the size estimate exceeds MaxMsgSize. The allowList entry is
                        // removed from the encoded map and replaced, without encoding the
                        // parameter again.
                        if (cutAllowListRequired || (authInfo.MaxMsgSize > 0 && this.GetTelegramLengthEstimate(dataBytes.Length) > authInfo.MaxMsgSize))
                        {
                            _Log.Debug("dataBytes too long. Cut AllowCredentials.");
                            requestTelem.Data.Remove((ushort)Ctap2RequestKeys.allowList);
                            PublicKeyCredentialDescriptor descriptor;
                            if (recheckUvOnError)
                            {
                                descriptor = existKeyDesc;
                            }
                            else
                            {
                                descriptor = this.GetExistCredential(authParam, authParam.RequestOptions.AllowCredentials);
                            }
                            // The replacement holds the probed match. With no match it holds the
                            // first original descriptor, and it stays empty only when the original
                            // list was empty.
                            allowList = CBORObject.NewArray();
                            if (descriptor != null)
                            {
                                allowList.Add(descriptor.ToCbor());
                            }
                            else if (authParam.RequestOptions.AllowCredentials.Length != 0)
                            {
                                allowList.Add(authParam.RequestOptions.AllowCredentials[0].ToCbor());
                            }
                            requestTelem.Data.Add((ushort)Ctap2RequestKeys.allowList, allowList);
                            cutAllowList = true;

                            _Log.Debug(HexUtils.BytesToString(requestTelem.Data.EncodeToBytes()));
                        }

                        // Reset on every pass. retryHmacRequestPc is the extra flag that requests
                        // a pass without hmac-secret.
                        var retryCount = 0;
                        var retryUvAccount = 0;
                        var retryNoPc = false;
                        var retryHmacRequestPc = false;
                        var retryCutList = false;
                        var tokenRetried = false;
                        CborCommandResponseTelem responseTelem;
                        while (true)
                        {
                            try
                            {
                                responseTelem = this.ctapCommunicator.SendCtapAndReceive(requestTelem, withRetryException: true);
                            }
                            catch (Fido2RetryException fre)
                            {
                                // Up to three resends on retryable transport conditions, skipped
                                // once an abort is pending.
                                if (retryCount < 3 && !this.aborting)
                                {
                                    retryCount++;
                                    _Log.Debug($"retry....({retryCount}/3)");
                                    continue;
                                }
                                else
                                {
                                    throw;
                                }
                            }

                            var result = responseTelem.GetCtapResult();

                            if (result == CtapResult.Success)
                            {
                                break;
                            }
                            else if (result == CtapResult.Ctap2ErrOperationDenied && devAuthParam.UserVerification && !(pin is DummyPinParameter))
                            {
                                // Up to three denials with the uv option lead to resends. After
                                // that the PIN fallback runs when possible, and otherwise
                                // verification fails.
                                _Log.Warn("UserVerification failed.(Ctap2ErrOperationDenied)");
                                retryUvAccount++;
                                if (retryUvAccount < 3) continue;
                                else if (pin != null && authInfo.ClientPin == ClientPinStatus.Required)
                                {
                                    retryNoPc = true;
                                    break;
                                }
                                else throw new Fido2UserVerificationException("UserVerification failed.");
                                
                            }
                            else if (result == CtapResult.Ctap2ErrPinRequired && devAuthParam.UserVerification && !(pin is DummyPinParameter))
                            {
                                _Log.Warn("UserVerification failed.(Ctap2ErrPinRequired)");
                                if (pin != null && authInfo.ClientPin == ClientPinStatus.Required)
                                {
                                    // A 2.1 token was already used, so a PIN demand is reported as
                                    // a failure of that token rather than retried with the PIN.
                                    if (hasToken)
                                    {
                                        throw new Fido2CtapResultException("CTAP2.1 token failed.", result);
                                    }
                                    else
                                    {
                                        retryNoPc = true;
                                        break;
                                    }
                                }
                                else throw new Fido2UserVerificationException("UserVerification failed.");
                            }
                            else if (result == CtapResult.Ctap2ErrNoCredentials || result == CtapResult.Ctap2ErrInvalidCredential)
                            {
                                // Both codes mean that none of the allowed credentials exist on
                                // this authenticator.
                                throw new Fido2NotRegisteredException("not registered.");
                            }
                            else if (result == CtapResult.Ctap2ErrLimitExceeded && cutAllowListRequired == false)
                            {
                                //cut allowList
                                retryCutList = true;
                                break;
                            }
                            else if (result == CtapResult.Ctap2ErrPinAuthInvalid && cutAllowList == true && tokenRetried == false && retryAction != null)
                            {
                                // Encoding the parameter again rebuilds the full allow list, so
                                // the saved cut list is put back before the resend.
                                retryAction();
                                requestTelem.Data = devAuthParam.ToCtap2Cbor(authInfo, this.ctapCommunicator, this.deviceInfoProvider);

                                if (allowList != null)
                                {
                                    requestTelem.Data.Remove((ushort)Ctap2RequestKeys.allowList);
                                    requestTelem.Data.Add((ushort)Ctap2RequestKeys.allowList, allowList);
                                }

                                tokenRetried = true;
                            }
                            else
                            {
                                // A vendor-specific or extension error is assumed to come from
                                // hmac-secret only if that extension was requested. The next pass
                                // then drops it instead of failing.
                                if ((result >= CtapResult.Ctap2ErrVendorFirst && result <= CtapResult.Ctap2ErrVendorLast) ||
                                    (result >= CtapResult.Ctap2ErrExtensionFirst && result <= CtapResult.Ctap2ErrExtensionLast))
                                {
                                    if (devAuthParam.RequestOptions != null && devAuthParam.RequestOptions.Extensions != null && devAuthParam.RequestOptions.Extensions.ContainsKey("hmac-secret"))
                                    {
                                        _Log.Warn($"Hmac-secret error? retry without hmac-secret. result:{result}");
                                        retryHmacRequestPc = true;
                                        break;
                                    }
                                }

                                throw new Fido2CtapResultException($"ResultCode isn't Ok. {result.ToString()}({responseTelem?.ResultCode})/{responseTelem?.Response}", result);
                            }
                        }

                        // Checked first, so an hmac-secret retry takes priority over the PIN
                        // fallback and over the list cut.
                        if (retryHmacRequestPc)
                        {
                            noPcTokenRequired = true;
                            continue;
                        }
                        else if (retryNoPc && noTokenRequired == false && hasToken == false)
                        {
                            noTokenRequired = true;
                            continue;
                        }
                        else if (retryCutList)
                        {
                            // The next pass cuts the allow list whatever the size estimate says.
                            cutAllowListRequired = true;
                            continue;
                        }
                        else
                        {
                            var response = new AuthenticateResponse();
                            // The assertion is parsed into TUser, the user entity type this
                            // commander was created with.
                            response.AssertionResponse = AuthenticatorAssertionResponse.FromCbor<TUser>(responseTelem.Response);
                            response.ClientDataJson = authParam.GetClientDataJson();
                            response.Ctap2AuthenticatorInfo = authInfo;

                            // Extension outputs are decoded from the authenticator data when
                            // present. Otherwise the provider is called with null.
                            if (response.AssertionResponse.AuthenticatorData.Extensions != null)
                            {
                                response.ExtensionResponse = Fido2ExtensionProvider.GetAuthenticateResponseExtensionObject(devAuthParam.RequestOptions.Extensions, CBORObject.DecodeFromBytes(response.AssertionResponse.AuthenticatorData.Extensions));
                            }
                            else
                            {
                                response.ExtensionResponse = Fido2ExtensionProvider.GetAuthenticateResponseExtensionObject(devAuthParam.RequestOptions.Extensions, null);
                            }

                            return response;
                        }
                    }
                }
                finally
                {
                    // Runs on every exit so the commander is ready for the next call and Abort
                    // stops waiting.
                    this.aborting = false;
                    this.running = false;
                }
            }
        }

        /// <summary>
        /// Checks whether a credential, given in web-safe base64, exists for the RP by running the
        /// silent probe with a single USB descriptor. It does not take lockObj or set running, and
        /// any probe error counts as not found.
        /// </summary>
        public bool IsExistsCredential(string appId, IClientDataGenerator clientDataGenerator, string origin, string rpId, string credentialId)
        {
            var authParam = new AuthenticateParameter()
            {
                AppId = appId,
                ClientDataGenerator = clientDataGenerator,
                Origin = origin,
                RequestOptions = new PublicKeyCredentialRequestOptions()
                {
                    AllowCredentials = new PublicKeyCredentialDescriptor[] 
                    {
                        new PublicKeyCredentialDescriptor()
                        {
                            Id = WebSafeBase64Converter.Decode(credentialId),
                            Transports = new AuthenticatorTransport[]{ AuthenticatorTransport.Usb},
                            Type = PublicKeyCredentialType.PublicKey
                        }
                    },

                    Challenge = new byte[]{ 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42 },
                    Extensions = null,
                    RpId = rpId,
                    Timeout = 1000,
                    UserVerification = UserVerificationRequirement.Discouraged,

                }
            };

            return this.GetExistCredential(authParam, authParam.RequestOptions.AllowCredentials) != null;
        }

        /// <summary>
        /// Returns authenticator info, cached for up to ten seconds unless forceRequest is set. The
        /// request and the cache update happen under getInfoLockObj, so concurrent callers do not
        /// send overlapping GetInfo commands.
        /// </summary>
        public Ctap2AuthenticatorInfo GetInfo(bool forceRequest = false)
        {
            lock (this.getInfoLockObj)
            {
                if (!forceRequest && this.authenticatorInfo != null && this.getInfoDate.HasValue)
                {
                    // For example, info stored at time t is returned at t+9s, while a call at
                    // t+10s queries the device again, because the comparison is strict.
                    var diff = DateTime.Now - this.getInfoDate;
                    if (diff < TimeSpan.FromSeconds(10))
                    {
                        return this.authenticatorInfo;
                    }
                }

                var requestTelem = new CborPayloadHidRequestTelem();
                requestTelem.Ctap2Command = Ctap2Commands.GetInfo;
                // GetInfo takes no parameters, so no CBOR body is attached.
                requestTelem.Data = null;

                CborCommandResponseTelem responseTelem;
                var retryCount = 0;
                while (true)
                {
                    try
                    {
                        responseTelem = this.ctapCommunicator.SendCtapAndReceive(requestTelem, withRetryException: true);
                        break;
                    }
                    catch (Fido2RetryException fre)
                    {
                        // Up to three resends, as in the other commands, stopping early when an
                        // abort is pending.
                        if (retryCount < 3 && !this.aborting)
                        {
                            retryCount++;
                            _Log.Debug($"Result is Ctap2ErrKeepaliveCancel. retry....({retryCount}/3)");
                            continue;
                        }
                        else
                        {
                            throw;
                        }
                    }
                }

                var result = responseTelem.GetCtapResult();
                if (result != CtapResult.Success)
                {
                    throw new Fido2CtapResultException($"ResultCode isn't Ok. {result.ToString()}({responseTelem?.ResultCode})/{responseTelem?.Response}", result);
                }

                var info = Ctap2AuthenticatorInfo.FromCbor(responseTelem.Response);
                // Stored before the timestamp below is updated. A parse failure throws before
                // either field changes.
                this.authenticatorInfo = info;

                //logging by background task.
                Task.Run(() =>
                {
                    // The dump runs on a background task so logging does not slow the caller. The
                    // static lock keeps concurrent dumps in one piece.
                    OutputGetInfo(info);
                });

                this.getInfoDate = DateTime.Now;
                return info;
            }
        }

        /// <summary>
        /// Sets a new PIN, or changes the existing one when the provider returns a current PIN.
        /// needOldPin is passed through to the provider, which may block to ask the user. The
        /// result of the PIN command is returned as is.
        /// </summary>
        public bool SetPin(IPinSettingParameterProvider pinSettingParameterProv, bool needOldPin)
        {
            _Log.Debug($"Ctap2Commander.SetPin started. running:{running}, aborting:{aborting}");
            if (this.running) throw new Fido2AlreadyRunningException("Already running.");
            lock (this.lockObj)
            {
                if (this.running) throw new Fido2AlreadyRunningException("Already running.");

                Ctap2AuthenticatorInfo authInfo = null;
                try
                {
                    // Fetched before running is set, so a GetInfo failure leaves the flags
                    // unchanged and needs no cleanup.
                    authInfo = this.GetInfo();
                }
                catch (Exception ex)
                {
                    _Log.Warn("GetInfo throw ex.", ex);
                    throw;
                }

                this.aborting = false;

                // Registered before running is set, so Abort, which returns early while running is
                // false, can only reach it once the operation is under way.
                if (pinSettingParameterProv is IPinAbortable abTarget)
                {
                    this.abortTargetPinReturner = abTarget;
                    _Log.Debug($"abortTargetPinReturner is set.");
                }
                else
                {
                    _Log.Debug($"abortTargetPinReturner is NOT set. pinSettingParameterProv is {(pinSettingParameterProv == null ? "null" : pinSettingParameterProv.GetType().FullName)}.");
                }

                this.running = true;
                try
                {
                    // Only PinV1Commander.PinProtocolVersion is implemented, so an authenticator
                    // that does not list it is rejected before the user is asked for a PIN.
                    if (authInfo.PinProtocols == null || (authInfo.PinProtocols.Contains(PinV1Commander.PinProtocolVersion) == false)) throw new Fido2PinProtocolNotSupportedException("PinV1 not supported.");

                    _Log.Debug("GetPinSettingParameter calling...");
                    // May block for user input. Abort can release it through
                    // abortTargetPinReturner.
                    var pinSettingParam = pinSettingParameterProv.GetPinSettingParameter(needOldPin);
                    _Log.Debug("GetPinSettingParameter called.");

                    var pinCommander = new PinV1Commander(this.ctapCommunicator, authInfo);

                    // Checked after the possibly long prompt, so an abort during input sends no
                    // PIN command.
                    if (this.aborting) throw new Fido2AbortException("Aborted.");

                    // A null current PIN selects setPin for an authenticator with no PIN, and
                    // otherwise changePin, which needs the current PIN.
                    if (pinSettingParam.CurrentPin == null)
                    {
                        return pinCommander.SetPin(pinSettingParam.NewPin);
                    }
                    else
                    {
                        return pinCommander.ChangePin(pinSettingParam.CurrentPin, pinSettingParam.NewPin);
                    }
                }
                finally
                {
                    this.aborting = false;
                    this.running = false;
                }
            }
        }

        /// <summary>
        /// Waits for the user to touch this authenticator with the CTAP 2.1 authenticatorSelection
        /// command. Authenticators that answer with any other error are tested by a dummy
        /// registration instead. A transport failure returns false.
        /// </summary>
        public bool CheckAuthenticatorSelection()
        {
            _Log.Debug("CheckAuthenticatorSelection(CTAP2) started.");
            if (this.running) throw new Fido2AlreadyRunningException("Already running.");

            var needTraditional = false;

            lock (this.lockObj)
            {
                if (this.running) throw new Fido2AlreadyRunningException("Already running.");
                this.aborting = false;
                this.running = true;
                try
                {
                    var requestTelem = new CborPayloadHidRequestTelem();
                    requestTelem.Ctap2Command = Ctap2Commands.AuthenticatorSelection;
                    requestTelem.Data = null;

                    CborCommandResponseTelem responseTelem;
                    var retryCount = 0;
                    while (true)
                    {
                        try
                        {
                            responseTelem = this.ctapCommunicator.SendCtapAndReceive(requestTelem, withRetryException: true);
                        }
                        catch (Fido2RetryException fre)
                        {
                            // Up to three resends on retryable conditions, unless an abort is
                            // pending.
                            if (retryCount < 3 && !this.aborting)
                            {
                                retryCount++;
                                _Log.Debug($"Result is Ctap2ErrKeepaliveCancel. retry....({retryCount}/3)");
                                continue;
                            }
                            else
                            {
                                throw;
                            }
                        }
                        catch (Exception ex)
                        {
                            //Device transmit failed.
                            return false;
                        }

                        var result = responseTelem.GetCtapResult();
                        if (result != CtapResult.Success)
                        {
                            // A user-action timeout resends the command with no limit, so the loop
                            // keeps waiting for a touch until some other result or an exception
                            // arrives.
                            if (result == CtapResult.Ctap2ErrUserActionTimeout)
                            {
                                continue;
                            }
                            else
                            {
                                // Any other error, for example from an authenticator without the
                                // command, leads to the fallback check after the flags are
                                // cleared.
                                needTraditional = true;
                            }
                        }
                        break;
                    }
                }
                finally
                {
                    this.aborting = false;
                    this.running = false;
                }

                // Runs after the finally block has cleared running, still inside lockObj. Register
                // then takes the reentrant lock and sets running again for its own work.
                if (needTraditional)
                {
                    return this.CheckTraditionalAuthenticatorSelection();
                }

                return true;
            }
        }

        /// <summary>
        /// Checks for a touch on authenticators without authenticatorSelection by starting a
        /// throwaway registration with Discouraged UV and a DummyPinParameter. A long algorithm
        /// list lets any authenticator accept the request. Success, or one of the listed PIN and
        /// denial errors, counts as the key having been touched.
        /// </summary>
        private bool CheckTraditionalAuthenticatorSelection()
        {
            _Log.Debug("CheckTraditionalAuthenticatorSelection(CTAP2) started.");

            var regParam = new RegisterParameter()
            {
                AppId = "https://example.com",
                ClientDataGenerator = new WebAuthnClientDataGenerators(),
                CreationOptions = new PublicKeyCredentialCreationOptions()
                {
                    AttestationConveyancePreference = AttestationConveyancePreference.None,
                    AuthenticatorSelection = new AuthenticatorSelectionCriteria()
                    {
                        AuthenticatorAttachment = AuthenticatorAttachment.CrossPlatform,
                        RequireResidentKey = false,
                        UserVerification = UserVerificationRequirement.Discouraged
                    },
                    Challenge = new byte[] { 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42, 0x42 },
                    Rp = new PublicKeyCredentialRpEntity() { Id = "https://example.com", Name = "dummy" },
                    PubKeyCredParams = new PublicKeyCredentialParameters[]
                    {
                            new PublicKeyCredentialParameters(){ Algorithm = Algorithm.ES256, Type = PublicKeyCredentialType.PublicKey},
                            new PublicKeyCredentialParameters(){ Algorithm = Algorithm.RS256, Type = PublicKeyCredentialType.PublicKey},
                            new PublicKeyCredentialParameters(){ Algorithm = Algorithm.RS1, Type = PublicKeyCredentialType.PublicKey},
                            new PublicKeyCredentialParameters(){ Algorithm = Algorithm.PS256, Type = PublicKeyCredentialType.PublicKey},
                            new PublicKeyCredentialParameters(){ Algorithm = Algorithm.ES384, Type = PublicKeyCredentialType.PublicKey},
                            new PublicKeyCredentialParameters(){ Algorithm = Algorithm.RS384, Type = PublicKeyCredentialType.PublicKey},
                            new PublicKeyCredentialParameters(){ Algorithm = Algorithm.PS384, Type = PublicKeyCredentialType.PublicKey},
                            new PublicKeyCredentialParameters(){ Algorithm = Algorithm.ES512, Type = PublicKeyCredentialType.PublicKey},
                            new PublicKeyCredentialParameters(){ Algorithm = Algorithm.RS512, Type = PublicKeyCredentialType.PublicKey},
                            new PublicKeyCredentialParameters(){ Algorithm = Algorithm.PS512, Type = PublicKeyCredentialType.PublicKey},
                            new PublicKeyCredentialParameters(){ Algorithm = Algorithm.EdDSA, Type = PublicKeyCredentialType.PublicKey}
                    },
                    Extensions = new Dictionary<string, object>(),
                    Timeout = 30000,
                    User = new PublicKeyCredentialUserEntity() { Id = System.Text.Encoding.UTF8.GetBytes("dummy"), DisplayName = "dummy", Name = "dummy" },
                    ExcludeCredentials = null
                },
                Origin = "https://example.com",
            };
            
            try
            {
                // The DummyPinParameter makes Register send an empty pinAuth when a PIN is set or
                // supported but not set, which these authenticators answer only after a touch.
                var credential = this.Register(regParam, new DummyPinParameter());
                if (credential != null) return true;
                else return false;
            }
            catch (Exception ex)
            {
                if (ex is Fido2CtapResultException ctapEx)
                {
                    // These codes come back only after the key was touched, so they also count as
                    // a selection.
                    if (ctapEx.Result == CtapResult.Ctap2ErrPinAuthInvalid || ctapEx.Result == CtapResult.Ctap2ErrPinInvalid || ctapEx.Result == CtapResult.Ctap2ErrPinRequired || ctapEx.Result == CtapResult.Ctap2ErrOperationDenied || ctapEx.Result == CtapResult.Ctap2ErrPinNotSet)
                    {
                        _Log.Debug($"Key selected.({ctapEx.Result})");
                        return true;
                    }
                }

                // CTAP result failures are logged at Info level with the result code, and all
                // other exceptions at Warn level with the exception.
                if (ex is Fido2CtapResultException ctapEx2)
                {
                    _Log.Info($"Key select failed. DeviceKey:{this.deviceInfoProvider?.DeviceKey} / Reason:{ctapEx2.Result}");
                }
                else
                {
                    _Log.Warn($"Key select failed. DeviceKey:{this.deviceInfoProvider?.DeviceKey}", ex);
                }
                return false;
            }
        }

        /// <summary>
        /// Writes the main GetInfo fields to the debug log as one block. Array entries are logged
        /// one per line with an index, byte arrays as hex, and null values as the text null.
        /// </summary>
        private static void OutputGetInfo(Ctap2AuthenticatorInfo info)
        {
            lock (outputGetInfoLogLock)
            {
                _Log.Debug("GetInfo result start------------------------------------------------");

                Action<object, string> outPrm = (obj, name) =>
                {
                    _Log.Debug("\t" + name + ":" + obj);
                };
                Action<int[], string> outAry = (objAry, name) =>
                {
                    if (objAry != null)
                    {
                        int cnt = 0;
                        foreach (var obj in objAry)
                        {
                            outPrm(obj, name + "[" + cnt + "]");
                            cnt++;
                        }
                    }
                    else
                    {
                        outPrm("null", name);
                    }
                };

                Action<string[], string> outAry2 = (objAry, name) =>
                {
                    if (objAry != null)
                    {
                        int cnt = 0;
                        foreach (var obj in objAry)
                        {
                            outPrm(obj, name + "[" + cnt + "]");
                            cnt++;
                        }
                    }
                    else
                    {
                        outPrm("null", name);
                    }
                };
                Action<byte[], string> outBuf = (buf, name) =>
                {
                    if (buf != null)
                    {
                        outPrm(HexUtils.BytesToString(buf), name);
                    }
                    else
                    {
                        outPrm("null", name);
                    }
                };

                outBuf(info.Aaguid, "Aaguid");
                outPrm(info.ClientPin, "ClientPin");
                outPrm(info.IsPlatformDevice, "IsPlatformDevice");
                outPrm(info.IsResidentKey, "IsResidentKey");
                outPrm(info.MaxMsgSize, "MaxMsgSize");
                outAry(info.PinProtocols, "PinProtocols");
                outPrm(info.UserPresence, "UserPresence");
                outPrm(info.UserVerification, "UserVerification");
                outAry2(info.Versions, "Versions");
                outAry2(info.Extensions, "Extensions");

                _Log.Debug("GetInfo result finished --------------------------------------------");
            }
        }

        /// <summary>
        /// Accepts every parameter set. Support checks are done inside Register itself.
        /// </summary>
        public bool CanRegister(RegisterParameter regParam)
        {
            return true;
        }

        /// <summary>
        /// Accepts every parameter set. Support checks are done inside Authenticate itself.
        /// </summary>
        public bool CanAuthenticate(AuthenticateParameter authParam)
        {
            return true;
        }

        /// <summary>
        /// Uses the same ten-second GetInfo cache, so it may not query the device.
        /// </summary>
        public bool IsRequiredPin()
        {
            var authInfo = this.GetInfo();
            return authInfo.ClientPin == ClientPinStatus.Required;
        }

        /// <summary>
        /// Cancels the running operation from another thread and waits for it to finish. It
        /// releases any blocked PIN prompt and sends a CTAP cancel, then polls running for about
        /// five seconds, sending the cancel again while it waits. It returns at once if nothing is
        /// running.
        /// </summary>
        public void Abort()
        {
            _Log.Debug($"Ctap2Commander.Abort called. running:{running}, aborting:{aborting}");
            if (this.running == false) return;
            // Sends the cancel only while an operation is still running. Failures are logged and
            // ignored, because the wait loop below sends it again.
            Action doAbort = () =>
            {
                try
                {
                    if (this.running)
                    {
                        this.SendCancel();
                    }
                }catch(Exception ex)
                {
                    _Log.Warn("Abort failed... continue.", ex);
                }
            };

            lock (this.abortLock)
            {
                _Log.Debug($"Ctap2Commander.Abort is continued in abortLock. running:{running}, aborting:{aborting}");
                // Checked again under the lock, because the operation may have ended while this
                // call was waiting for the lock.
                if (this.running == false) return;

                // Only the first Abort performs the sequence. Later concurrent callers go straight
                // to the wait loop.
                if (this.aborting == false)
                {
                    this.aborting = true;

                    try
                    {
                        // Releases a PIN source that may be blocking the operation thread.
                        // Otherwise the operation could not notice aborting until the prompt
                        // returned.
                        if (this.abortTargetPinReturner != null)
                        {
                            _Log.Debug($"abortTargetPinReturner.Abort is calling...");
                            this.abortTargetPinReturner.Abort();
                            _Log.Debug($"abortTargetPinReturner.Abort is called.");
                        }
                    }
                    catch (Exception ex)
                    {
                        _Log.Warn("PinReturner.Abort failed... continue.", ex);
                    }

                    _Log.Debug($"requestAbort is calling...");
                    doAbort();
                    _Log.Debug($"requestAbort is called.");
                }
            }

            // Polls every 100 ms and sends the cancel again at the 20th and 40th poll. After 51
            // polls, about 5.1 seconds, it stops waiting with a warning even though the operation
            // may still be running.
            var ctr = 0;
            while (this.running)
            {
                Thread.Sleep(100);
                ctr++;
                if(ctr%20 == 0)
                {
                    doAbort();
                }
                if (ctr > 50) {
                    _Log.Warn("The end could not be confirmed. DeadLocking? Abort finished.");
                    break;
                }
            }
        }

        private HidCborCommandResponseTelem GetCborResponse(HidResponseTelem responseData)
        {
            if(responseData is HidErrorCommandResponseTelem e)
            {
                var result = e.GetCtapResult();
                if(result == CtapResult.Ctap2ErrKeepaliveCancel && this.aborting)
                {
                    throw new Fido2AbortException("Aborted.");
                }
                else if(result == CtapResult.Ctap2ErrKeepaliveCancel || result == CtapResult.Ctap1ErrChannelBusy || result == CtapResult.Ctap1ErrInvalidSeq)
                {
                    Thread.Sleep(300);
                    throw new Fido2RetryException("Retry..." + result.ToString());
                }
                else
                {
                    throw new Fido2Exception("Command error. " + result.ToString());
                }
            }

            if(!(responseData is HidCborCommandResponseTelem c))
            {
                throw new Fido2Exception("Response isn't Cbor. " + responseData?.ToString());
            }

            return c;
        }

        /// <summary>
        /// Passes the cancel straight to the communicator. Abort calls it without holding lockObj,
        /// which is held by the operation being cancelled.
        /// </summary>
        private void SendCancel()
        {
            this.ctapCommunicator.SendCancel();
        }

        /// <summary>
        /// Disposal aborts any running operation and swallows errors from that abort, so Dispose
        /// itself never throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                this.Abort();
            }
            catch(Exception ex)
            {

            }
        }

    }
}
