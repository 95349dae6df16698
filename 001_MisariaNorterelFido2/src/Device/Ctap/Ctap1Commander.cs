/*
 * Drives a U2F (CTAP1) security key over USB HID to perform WebAuthn-style registration and
 * authentication. Register and Authenticate each take a lock and set a running flag. They first
 * probe the allowed credentials with check-only authenticate messages through GetValidDescriptor,
 * then send the real message through GetHidResponse, which resends while the key answers
 * conditions-not-satisfied until it succeeds, fails or is aborted. The raw U2F replies are then
 * reshaped into an attestation object or an assertion response. Abort sets a volatile flag that
 * the polling loop reads and waits for running to clear; Dispose calls Abort.
 */
using log4net;
using Misaria.Norterel.Fido2.Data;
using Misaria.Norterel.Fido2.Device.Hid;
using Misaria.Norterel.Fido2.Device.Telem;
using Misaria.Norterel.Fido2.Extensions;
using Misaria.Norterel.Fido2.Network;
using Misaria.Norterel.Fido2.Network.Data;
using Misaria.Norterel.Fido2.Utils.Encoding;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Misaria.Norterel.Fido2.Device.Ctap
{
    /// <summary>
    /// TUser only constrains the generic parameter; the body uses it solely to qualify the static
    /// aaguid field.
    /// </summary>
    public class Ctap1Commander<TUser> :
        IDeviceInfoProvider,
        ICtapCommander<TUser>,
        IDisposable
        where TUser : PublicKeyCredentialUserEntity, new()
    {
        private static readonly ILog _Log = LogManager.GetLogger("Ctap1Commander");

        /// <summary>
        /// Sixteen zero bytes, used as the AAGUID in every attestation object that Register builds.
        /// </summary>
        private static readonly byte[] aaguid = new byte[16];

        private IHidUsbDeviceParameter deviceParam;

        /// <summary>
        /// True only between the start of the try block and the finally block in Register or
        /// Authenticate. It is also read outside the lock by the fast-fail checks, WaitRunning and
        /// Abort.
        /// </summary>
        private bool running;

        private object lockObj = new object();

        /// <summary>
        /// Volatile so that an Abort on another thread is seen by the GetHidResponse polling loop,
        /// which tests it after each retry. It is reset to false when each operation starts and
        /// again in its finally block.
        /// </summary>
        private volatile bool aborting;

        #region IDeviceInfoProvider impl

        public string DeviceName => this.deviceParam?.Device?.GetFriendlyName();

        public string DeviceKey => "hid_" + this.deviceParam?.Device?.DevicePath;

        /// <summary>
        /// Polls every 10 ms and gives up after 51 sleeps, about half a second, whether or not
        /// running ever became true; the caller gets no indication of which happened.
        /// </summary>
        public void WaitRunning()
        {
            int t = 0;
            while (!running)
            {
                Thread.Sleep(10);
                t++;
                if (t > 50)
                {
                    break;
                }
            }
        }
        #endregion

        public Ctap1Commander(IHidUsbDeviceParameter deviceParam)
        {
            this.deviceParam = deviceParam;
        }

        public RegisterResponse Register(RegisterParameter regParam, PinParameter pin)
        {
            _Log.Debug($"Register called.");
            // A cheap check without the lock, so a second caller fails immediately instead of
            // blocking behind the operation in progress.
            if (running)
            {
                throw new Fido2AlreadyRunningException("Already running.");
            }
            lock (lockObj)
            {
                // Rechecked under the lock, because another thread may have set running between
                // the first check and acquiring the lock.
                if (running)
                {
                    throw new Fido2AlreadyRunningException("Already running.");
                }
                // U2F keys have no user verification. This check sits before the try block, so on
                // rejection running is never set and no cleanup is needed.
                if (regParam.CreationOptions.AuthenticatorSelection.UserVerification == UserVerificationRequirement.Required)
                {
                    throw new Fido2NotSupportedException("U2F device can't verify user.");
                }
                aborting = false;
                running = true;
                try
                {
                    // If the key accepts any credential in the parameters derived by
                    // ToAuthParameter, it already holds a credential for this request. A dummy
                    // authenticate is then sent so the call still waits on the key before failing.
                    // An Abort during that wait throws from GetHidResponse; the check below only
                    // covers an abort that arrives after the dummy reply.
                    if (IsRegistered(regParam.ToAuthParameter(UserVerificationRequirement.Preferred)))
                    {
                        _Log.Debug("Key is already registered.");
                        BogusAuthenticate();
                        if (!aborting)
                        {
                            throw new Fido2AlreadyRegisteredException("already registered.");
                        }
                        throw new Fido2AbortException("aborted.");
                    }
                    var hidRequest = new SerializablePayloadHidRequestTelem();
                    if (regParam.CreationOptions.Extensions != null)
                    {
                        Fido2ExtensionProvider.GetRegisterExtensionCbor(null, regParam.CreationOptions.Extensions, null, this);
                    }
                    hidRequest.HidCommand = HidCommands.Message;
                    U2FRegisterRequestData payload = new U2FRegisterRequestData();
                    // The U2F register payload is the client-data hash followed by the AppId hash,
                    // built by GetRegisterRequestTelem.
                    payload.Payload = GetRegisterRequestTelem(regParam);
                    hidRequest.PayloadProvider = payload;
                    string clientDataJson = regParam.ClientDataGenerator.GenerateRegisterClientData(regParam.CreationOptions.Challenge, regParam.Origin);
                    // Blocks until the key answers no-error, aborts or returns another status. Any
                    // failure propagates out and the finally block resets the flags.
                    var hidResp = GetHidResponse(hidRequest);
                    var regResp = new U2FDeviceRegisterResponse();
                    regResp.ResponseCode = hidResp.ResponseCode;
                    regResp.RegistrationData = hidResp.MessageResponse;

                    // The U2F public key is an uncompressed P-256 point, a prefix byte followed by
                    // X and Y. For a 65-byte key, bytes 1–32 become X and bytes 33–64 become Y.
                    // The flags claim user presence plus attested data, and the sign count starts
                    // at 0 because U2F registration returns no counter.
                    var attestObj = new AttestationObject()
                    {
                        AttestationStatement = new FidoU2fAttestationStatement()
                        {
                            AttestationCertificate = regResp.AttestationCertificate.Export(X509ContentType.Cert),
                            CaCertificate = null,
                            Signature = regResp.Signature
                        },
                        AuthenticatorData = new AuthenticatorData()
                        {
                            AttestationData = new AttestationData()
                            {
                                Aaguid = Ctap1Commander<TUser>.aaguid,
                                CredentialId = regResp.KeyHandle,
                                PublicKey = new EccKey
                                {
                                    Algorithm = Algorithm.ES256,
                                    KeyType = (short)CoseKeyType.EC2, //EC2
                                    Crv = (short)CoseCurve.P256,  // <-- this refers to the elliptic curve
                                    X = regResp.UserPublicKey.Skip(1).Take(32).ToArray(),
                                    Y = regResp.UserPublicKey.Skip(33).Take(32).ToArray()
                                }
                            },
                            Flags = (byte)(AuthenticatorData.USER_PRESENCE_FLAG | AuthenticatorData.ATTESTATION_DATA_FLAG),
                            RpIdHash = Fido2HashUtils.StringToHash(regParam.AppId),
                            SignCount = 0,
                        },
                        Format = "fido-u2f",
                    };
                    // UserId is copied from the creation options, because a U2F key stores no user
                    // handle.
                    return new RegisterResponse()
                    {
                        UserId = regParam.CreationOptions.User.Id,
                        AttestationObject = attestObj,
                        ClientDataJson = clientDataJson,
                        ExtensionResponse = Fido2ExtensionProvider.GetRegisterResponseExtensionObject(regParam.CreationOptions?.Extensions),
                    };
                }
                finally
                {
                    // Clearing running here ends the wait loop in Abort and lets the next Register
                    // or Authenticate start.
                    aborting = false;
                    running = false;
                }
            }
        }

        public AuthenticateResponse Authenticate(AuthenticateParameter authParam, PinParameter pin)
        {
            _Log.Debug($"Authenticate called.");
            if (running)
            {
                throw new Fido2AlreadyRunningException("Already running.");
            }
            lock (lockObj)
            {
                if (running)
                {
                    throw new Fido2AlreadyRunningException("Already running.");
                }
                // Only the request-level user verification is checked, because U2F cannot satisfy
                // Required.
                if (authParam.RequestOptions.UserVerification == UserVerificationRequirement.Required)
                {
                    throw new Fido2NotSupportedException("U2F device can't verify user.");
                }
                aborting = false;
                running = true;
                try
                {
                    // Picks the first allowed credential that the key recognises, using check-only
                    // probes that need no touch.
                    var descriptor = GetValidDescriptor(authParam);
                    if (descriptor == null)
                    {
                        _Log.Debug($"Not registered.");
                        // The dummy authenticate makes the call wait on the key before reporting
                        // not-registered. If Abort arrives after that reply, this path returns
                        // null instead of throwing; an Abort during the wait throws
                        // Fido2AbortException from GetHidResponse.
                        BogusAuthenticate();
                        if (!aborting)
                        {
                            throw new Fido2NotRegisteredException("not registered.");
                        }
                        return null;
                    }
                    string clientDataJson = authParam.ClientDataGenerator.GenerateAuthenticateClientData(authParam.RequestOptions.Challenge, authParam.Origin);

                    if (authParam.RequestOptions.Extensions != null)
                    {
                        Fido2ExtensionProvider.GetAuthenticateExtensionCbor(authParam.RequestOptions.Extensions,
                            null,
                            this.deviceParam as IDeviceInfoProvider);
                    }

                    var hidRequest = new SerializablePayloadHidRequestTelem();
                    hidRequest.HidCommand = HidCommands.Message;
                    U2FAuthenticateRequestData payload = new U2FAuthenticateRequestData();
                    payload.Payload = GetAuthenticateRequestTelem(authParam, descriptor);
                    // Unlike the probe in GetValidDescriptor, this control byte makes the key
                    // demand user presence and produce a signature. GetHidResponse therefore keeps
                    // polling until the key is touched.
                    payload.ControlByte = U2FAuthenticateControlByte.EnforceUserPresenceAndSign;
                    hidRequest.HidCommand = HidCommands.Message;
                    hidRequest.PayloadProvider = payload;
                    
                    var hidResp = GetHidResponse(hidRequest);

                    var authResponse = new U2FDeviceAuthenticateResponse();
                    authResponse.ResponseCode = hidResp.ResponseCode;
                    authResponse.MessageResponse = hidResp.MessageResponse;

                    // Flags and SignCount come from the user-presence byte and counter parsed from
                    // the U2F reply. Credential echoes the descriptor that matched. User and
                    // NumberOfCredentials stay null because U2F has no resident credentials.
                    return new AuthenticateResponse()
                    {
                        ClientDataJson = clientDataJson,
                        AssertionResponse = new AuthenticatorAssertionResponse()
                        {
                            AuthenticatorData = new AuthenticatorData()
                            {
                                RpIdHash = Fido2HashUtils.StringToHash(authParam.AppId),
                                Flags = authResponse.UserPresence,
                                SignCount = authResponse.Counter,
                                AttestationData = null,
                                Extensions = null,
                            },
                            Credential = descriptor,
                            Signature = authResponse.Signature,
                            User = null,
                            NumberOfCredentials = null,
                        },
                        ExtensionResponse = Fido2ExtensionProvider.GetAuthenticateResponseExtensionObject(authParam.RequestOptions?.Extensions),
                    };
                }
                finally
                {
                    aborting = false;
                    running = false;
                }
            }
        }

        /// <summary>
        /// Returns false when user verification is required, and when the parameter list is null or
        /// empty. Otherwise it returns true as soon as any entry has the public-key type, whatever
        /// its algorithm, even though Register always produces ES256.
        /// </summary>
        public bool CanRegister(RegisterParameter regParam)
        {
            if (regParam?.CreationOptions?.AuthenticatorSelection?.UserVerification == UserVerificationRequirement.Required)
            {
                return false;
            }
            if (regParam?.CreationOptions?.PubKeyCredParams?.Length > 0)
            {
                foreach (var item in regParam.CreationOptions.PubKeyCredParams)
                {
                    if (item.Type == PublicKeyCredentialType.PublicKey)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A non-empty allow list is needed because this path can only sign with key handles
        /// supplied by the caller. A null or empty list returns false.
        /// </summary>
        public bool CanAuthenticate(AuthenticateParameter authParam)
        {
            if (authParam?.RequestOptions?.UserVerification == UserVerificationRequirement.Required)
            {
                return false;
            }
            if (authParam?.RequestOptions?.AllowCredentials?.Length > 0)
            {
                foreach (var item in authParam.RequestOptions.AllowCredentials)
                {
                    if (item.Type == PublicKeyCredentialType.PublicKey)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// U2F keys have no PIN, so this is always false.
        /// </summary>
        public bool IsRequiredPin()
        {
            return false;
        }

        /// <summary>
        /// If nothing is running, this returns immediately and leaves aborting true until the next
        /// operation resets it. Otherwise it waits in 100 ms steps until the running operation's
        /// finally block clears running.
        /// </summary>
        public void Abort()
        {
            this.aborting = true;
            _Log.Debug($"Abort called.");
            while (running)
            {
                Thread.Sleep(100);
            }
            _Log.Debug($"Abort finished.");
        }

        /// <summary>
        /// 指定した認証器で指定したcredentialIdが使用可能であることを確認します。（指定されたcredentialIdで認証が行えることを確認します）
        /// </summary>
        /// <param name="appId"></param>
        /// <param name="clientDataGenerator"></param>
        /// <param name="origin"></param>
        /// <param name="rpId"></param>
        /// <param name="credentialId"></param>
        /// <returns></returns>
        public bool IsExistsCredential(string appId, IClientDataGenerator clientDataGenerator, string origin, string rpId, string credentialId)
        {
            // Builds a single-descriptor request with a fixed 32-byte challenge and discouraged
            // user verification. Only the check-only probe is sent, so no touch is needed, and
            // neither the lock nor the running flag is taken.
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
                            // The credential id arrives as web-safe Base64 and the key expects the
                            // raw key-handle bytes.
                            Id = WebSafeBase64Converter.Decode(credentialId),
                            Transports = new AuthenticatorTransport[]
                            {
                                AuthenticatorTransport.Usb
                            },
                            Type = PublicKeyCredentialType.PublicKey,
                        }
                    },
                    Challenge = "BBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBB".Select(t => (byte)t).ToArray(),
                    Extensions = null,
                    RpId = rpId,
                    Timeout = 1000,
                    UserVerification = UserVerificationRequirement.Discouraged,
                }
            };
            return GetValidDescriptor(authParam) != null;
        }

        protected bool IsRegistered(AuthenticateParameter authParam)
        {
            return GetValidDescriptor(authParam) != null;
        }

        /// <summary>
        /// Returns null for a null parameter, a null or empty allow list, or when no descriptor
        /// matches. Under U2F check-only semantics, a key answers conditions-not-satisfied only for
        /// a key handle it owns, so that status marks a match.
        /// </summary>
        protected PublicKeyCredentialDescriptor GetValidDescriptor(AuthenticateParameter authParam)
        {
            _Log.Debug($"GetValidDescriptor called.");
            var allowCredentials = authParam?.RequestOptions?.AllowCredentials;
            if (allowCredentials == null)
            {
                return null;
            }
            foreach (var descriptor in allowCredentials)
            {
                var hidRequest = new SerializablePayloadHidRequestTelem();
                hidRequest.HidCommand = HidCommands.Message;
                U2FAuthenticateRequestData payload = new U2FAuthenticateRequestData();
                payload.Payload = GetAuthenticateRequestTelem(authParam, descriptor);
                payload.ControlByte = U2FAuthenticateControlByte.CheckOnly;
                hidRequest.HidCommand = HidCommands.Message;
                hidRequest.PayloadProvider = payload;

                // At most two attempts per descriptor, and only CLA-not-supported triggers the
                // retry after 100 ms. For example, if the first reply is CLA-not-supported, the
                // message is resent; if the second reply is the same, the loop ends and the next
                // descriptor is tried.
                for (int i = 0; i < 2; i++)
                {
                    var rawResp = ApduUtils.SendAndReceive(this.deviceParam, hidRequest);
                    HidResponseTelem resp = HidResponseTelem.CreateHidResponseTelem(rawResp);
                    // A reply that is not a message response is not treated as a match; the next
                    // descriptor is tried.
                    if (!(resp is HidMessageCommandResponseTelem respCommand))
                    {
                        break;
                    }
                    if (respCommand.ResponseCode == HidResponseStatus.SwConditionsNotSatisfied)
                    {
                        return descriptor;
                    }
                    if (respCommand.ResponseCode != HidResponseStatus.SwClaNotSupported)
                    {
                        break;
                    }
                    Thread.Sleep(100);
                }
            }
            return null;
        }


        /// <summary>
        /// Sends a bogus authenticate payload and waits through GetHidResponse for a no-error
        /// reply, so the caller blocks on the key. Abort, communication failures and other statuses
        /// propagate as exceptions.
        /// </summary>
        protected void BogusAuthenticate()
        {
            _Log.Debug($"BogusAuthenticate called.");
            var hidRequest = new SerializablePayloadHidRequestTelem();
            hidRequest.HidCommand = HidCommands.Message;
            U2FDeviceBogusAuthenticateRequest payload = new U2FDeviceBogusAuthenticateRequest();
            hidRequest.PayloadProvider = payload;
            GetHidResponse(hidRequest);
        }

        /// <summary>
        /// Runs a full Register with placeholder RP and user data to see whether the user picks
        /// this key. It returns true if registration completes or if a CTAP result exception
        /// reports a PIN or operation-denied status, since those show the key responded. Any other
        /// exception, including an abort, is logged and yields false.
        /// </summary>
        public bool CheckAuthenticatorSelection()
        {
            _Log.Debug($"CheckAuthenticatorSelection(CTAP1) started.");
            var regParam = new RegisterParameter()
            {
                AppId = "https://example.com",
                ClientDataGenerator = new Network.WebAuthnClientDataGenerators(),
                CreationOptions = new PublicKeyCredentialCreationOptions
                {
                    AttestationConveyancePreference = AttestationConveyancePreference.None,
                    AuthenticatorSelection = new AuthenticatorSelectionCriteria
                    {
                        AuthenticatorAttachment = AuthenticatorAttachment.CrossPlatform,
                        RequireResidentKey = false,
                        UserVerification = UserVerificationRequirement.Discouraged
                    },
                    Challenge = "BBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBB".Select(t => (byte)t).ToArray(),
                    Rp = new PublicKeyCredentialRpEntity()
                    {
                        Id = "https://example.com",
                        Name = "dummy",
                    },
                    PubKeyCredParams = new PublicKeyCredentialParameters[]
                    {
                        new PublicKeyCredentialParameters()
                        {
                            // Register does not read this list; only CanRegister checks entry
                            // types, and the resulting key is always described as ES256.
                            Algorithm = Algorithm.ES256,
                            Type = PublicKeyCredentialType.PublicKey,
                        },
                        new PublicKeyCredentialParameters()
                        {
                            Algorithm = Algorithm.RS256,
                            Type = PublicKeyCredentialType.PublicKey,
                        },
                        new PublicKeyCredentialParameters()
                        {
                            Algorithm = Algorithm.RS1,
                            Type = PublicKeyCredentialType.PublicKey,
                        },
                        new PublicKeyCredentialParameters()
                        {
                            Algorithm = Algorithm.PS256,
                            Type = PublicKeyCredentialType.PublicKey,
                        },
                        new PublicKeyCredentialParameters()
                        {
                            Algorithm = Algorithm.ES384,
                            Type = PublicKeyCredentialType.PublicKey,
                        },
                        new PublicKeyCredentialParameters()
                        {
                            Algorithm = Algorithm.RS384,
                            Type = PublicKeyCredentialType.PublicKey,
                        },
                        new PublicKeyCredentialParameters()
                        {
                            Algorithm = Algorithm.PS384,
                            Type = PublicKeyCredentialType.PublicKey,
                        },
                        new PublicKeyCredentialParameters()
                        {
                            Algorithm = Algorithm.ES512,
                            Type = PublicKeyCredentialType.PublicKey,
                        },
                        new PublicKeyCredentialParameters()
                        {
                            Algorithm = Algorithm.RS512,
                            Type = PublicKeyCredentialType.PublicKey,
                        },
                        new PublicKeyCredentialParameters()
                        {
                            Algorithm = Algorithm.PS512,
                            Type = PublicKeyCredentialType.PublicKey,
                        },
                        new PublicKeyCredentialParameters()
                        {
                            Algorithm = Algorithm.EdDSA,
                            Type = PublicKeyCredentialType.PublicKey,
                        },
                    },
                    Extensions = new System.Collections.Generic.Dictionary<string, object>(),
                    Timeout = 30000,
                    User = new PublicKeyCredentialUserEntity()
                    {
                        Id = Encoding.UTF8.GetBytes("dummy"),
                        DisplayName = "dummy",
                        Name = "dummy",
                    },
                    ExcludeCredentials = null
                },
                Origin = "https://example.com",
            };
            try
            {
                var result = Register(regParam, new DummyPinParameter());
                if (result != null)
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // Only these CTAP result codes count as a selection; every other code falls
                // through to the logging below and returns false.
                if (ex is Fido2CtapResultException resultEx)
                {
                    if (resultEx.Result == CtapResult.Ctap2ErrPinAuthInvalid ||
                        resultEx.Result == CtapResult.Ctap2ErrPinInvalid ||
                        resultEx.Result == CtapResult.Ctap2ErrPinRequired ||
                        resultEx.Result == CtapResult.Ctap2ErrOperationDenied ||
                        resultEx.Result == CtapResult.Ctap2ErrPinNotSet)
                    {
                        // この応答は認証が行われているので、Security Keyが選択された
                        _Log.Debug($"Key selected.({resultEx.Result})");
                        return true;
                    }
                }
                if (ex is Fido2CtapResultException rEx)
                {
                    _Log.Info($"Key select failed. Reason:{rEx.Result}");
                }
                else
                {
                    _Log.Warn("Key select failed.", ex);
                }
                return false;
            }
        }
        /// <summary>
        /// Sends the request and parses the reply. A non-message reply throws Fido2Exception, and
        /// no-error returns the message. Conditions-not-satisfied, which for U2F means waiting for
        /// a touch, sleeps 100 ms and resends while not aborting; any other status throws
        /// Fido2HidResultException with that code.
        /// </summary>
        protected HidMessageCommandResponseTelem GetHidResponse(IHidRequestTelem hidRequest)
        {
            // A do-while loop, so at least one request is sent even if aborting is already true.
            do
            {
                byte[] raw;
                try
                {
                    raw = ApduUtils.SendAndReceive(this.deviceParam, hidRequest);
                }
                catch (Fido2ApduCommunicateException ex)
                {
                    _Log.Warn("Apdu SendAndReceive failed.", ex);
                    // Communication failures are only logged here and rethrown unchanged.
                    throw;
                }
                var hidResponse = HidResponseTelem.CreateHidResponseTelem(raw);
                if (!(hidResponse is HidMessageCommandResponseTelem hidMessage))
                {
                    throw new Fido2Exception($"Invalid response.");
                }
                if (hidMessage.ResponseCode != HidResponseStatus.SwConditionsNotSatisfied)
                {
                    if (hidMessage.ResponseCode == HidResponseStatus.SwNoError)
                    {
                        return hidMessage;
                    }
                    throw new Fido2HidResultException($"Invalid response.", hidMessage.ResponseCode);
                }
                Thread.Sleep(100);
            } while (!aborting);
            // Reached only when Abort was called while the key still reported
            // conditions-not-satisfied.
            throw new Fido2AbortException($"Abort.");
        }
        /// <summary>
        /// Returns the client-data hash followed by the AppId hash, with no length prefixes. The
        /// client data JSON is generated here independently of the copy Register returns.
        /// </summary>
        private byte[] GetRegisterRequestTelem(RegisterParameter regParam)
        {
            List<byte> ret = new List<byte>();
            byte[] clientData = Fido2HashUtils.StringToHash(regParam.ClientDataGenerator.GenerateRegisterClientData(regParam.CreationOptions.Challenge, regParam.Origin));
            byte[] appId = Fido2HashUtils.StringToHash(regParam.AppId);
            ret.AddRange(clientData);
            ret.AddRange(appId);
            return ret.ToArray();
        }
        /// <summary>
        /// Layout: client-data hash, AppId hash, one length byte, then the key handle. For example,
        /// a 64-byte Id is written as the byte 64 followed by those 64 bytes. The cast keeps only
        /// the low eight bits, so the prefix is exact only for ids up to 255 bytes.
        /// </summary>
        private byte[] GetAuthenticateRequestTelem(AuthenticateParameter authParam, PublicKeyCredentialDescriptor descriptor)
        {
            List<byte> ret = new List<byte>();
            byte[] clientData = Fido2HashUtils.StringToHash(authParam.ClientDataGenerator.GenerateAuthenticateClientData(authParam.RequestOptions.Challenge, authParam.Origin));
            byte[] appId = Fido2HashUtils.StringToHash(authParam.AppId);
            ret.AddRange(clientData);
            ret.AddRange(appId);
            ret.Add((byte)descriptor.Id.Length);
            ret.AddRange(descriptor.Id);
            return ret.ToArray();
        }

        /// <summary>
        /// Waits for any running operation to finish or abort. Exceptions are swallowed so disposal
        /// never throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Abort();
            }
            catch (Exception)
            {
            }
        }
    }

    #region Extensions

    public static class CtapResultExt
    {
        /// <summary>
        /// A plain cast of the raw result code; a value not defined in CtapResult still converts
        /// without error.
        /// </summary>
        public static CtapResult GetCtapResult(this ICtapResult data)
        {
            return (CtapResult)data.ResultCode;
        }
    }

    #endregion

}
