/*
 * Runs FIDO2 (WebAuthn) registration and assertion checks for per-user credentials and for a small
 * machine-wide pool of master keys, and also handles device recovery codes, credential deletion
 * and saving settings. Each ceremony takes two calls: a Start or Request call stores a fresh
 * challenge under a key (the UTF-8 user id, or a fixed key for master registration) and returns
 * JSON parameters. The matching Finish or Verify call must then present that challenge in
 * clientDataJSON before any attestation or signature is examined. Settings are re-read from disk
 * on each call. One service object serves every call concurrently, so the stores and the
 * admin-registration flags are shared by all callers.
 */
using Misaria.Norterel.FidoStandalone.Common.Define;
using Misaria.Norterel.FidoStandalone.Common.Environment;
using Misaria.Norterel.FidoStandalone.Common.Logging;
using Misaria.Norterel.FidoStandalone.Common.Security;
using Misaria.Norterel.FidoStandalone.Common.Store;
using Misaria.Norterel.FidoStandalone.Common.Wcf;
using Misaria.Norterel.FidoStandalone.Service.Util;
using Misaria.Norterel.Fido2.Network.Data;
using Misaria.Norterel.Fido2.Utils.Encoding;
using Misaria.Norterel.Fls.Fido.Connector.Local;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceModel;
using System.Text;

namespace Misaria.Norterel.FidoStandalone.Service.Wcf
{
    /// <summary>
    /// Service implementation for WCF. Performs FIDO2 registration/authentication processing.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class StandaloneWcfServiceImpl : IStandaloneWcfService
    {
        /// <summary>
        /// Static so that the static helper TryResolveAccountNameFromSid can log through the same
        /// logger as the instance methods.
        /// </summary>
        private static readonly log4net.ILog logger =
            log4net.LogManager.GetLogger(typeof(StandaloneWcfServiceImpl));

        /// <summary>
        /// Challenge-store key for master-key registration. StartRegisterForMaster creates its
        /// challenge under these bytes and FinishRegisterForMaster checks against the same bytes,
        /// so the master flow never uses a user id as the key. Every master registration looks up
        /// its challenge under this one key.
        /// </summary>
        private static readonly byte[] _masterRegisterChallengeKey = Encoding.UTF8.GetBytes("master:register");

        /// <summary>
        /// Per-user credential store rooted at CredentialDir. It supplies the allow and exclude
        /// lists and is written on registration, sign-count update and deletion.
        /// </summary>
        private readonly CredentialFileStore _credentialStore;
        /// <summary>
        /// Machine-wide master-key store. VerifyAssertion searches it only when the user store has
        /// no matching credential, and StartRegisterForMaster caps it at
        /// MasterCredentialStore.MaxDeviceCount.
        /// </summary>
        private readonly MasterCredentialStore _masterCredentialStore;
        /// <summary>
        /// Challenge store shared by every ceremony. Each issuing call must use exactly the same
        /// key bytes as its finishing call (UTF-8 user id, or _masterRegisterChallengeKey), or the
        /// later ConsumeMatchingChallenge check fails.
        /// </summary>
        private readonly OnMemoryChallengeStore _challengeStore;

        /// <summary>
        /// Event raised when the service has received a notification from a
        /// NorteRel Client that a logon with a device has completed.
        /// </summary>
        public static event EventHandler<LoggedOnDeviceEventArgs> LoggedOnByDevice;

        /// <summary>
        /// Records users whose pending registration was started through StartRegisterForUser. Only
        /// the presence of a key matters; the stored value is always true. FinishRegister removes
        /// the entry and writes "admin" or "self" into RegisteredBy. A concurrent dictionary is
        /// used because one instance handles calls on many threads at once.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _adminRegistrations =
            new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// With InstanceContextMode.Single, one object serves every call, so these three stores are
        /// built once here and then shared by all concurrent requests.
        /// </summary>
        public StandaloneWcfServiceImpl()
        {
            _credentialStore = new CredentialFileStore(StandalonePathConst.CredentialDir);
            _masterCredentialStore = new MasterCredentialStore(StandalonePathConst.MasterCredentialDir);
            _challengeStore = new OnMemoryChallengeStore();
        }

        #region Authentication processing

        /// <inheritdoc/>
        public StandaloneAuthParamResponse RequestChallenge(string userId)
        {
            // Every failure, including a settings or store exception, comes back as Success false
            // carrying the exception message. No exception leaves the service call.
            try
            {
                byte[] userIdBytes = Encoding.UTF8.GetBytes(userId);
                // The challenge is stored under the UTF-8 bytes of userId. VerifyAssertion later
                // converts userId the same way, so a verify call must pass exactly the same userId
                // string that was used here.
                byte[] challengeBytes = _challengeStore.CreateChallenge(userIdBytes);
                StandaloneSettingDefine settings = LoadSettings();

                // Depending on the setting, include the master key in the allow list as a fallback.
                var user = new PublicKeyCredentialUserEntity { Id = userIdBytes, Name = userId, DisplayName = userId };
                // Ids are turned into web-safe Base64 strings. That lets them be merged and
                // de-duplicated with the master ids as plain strings and serialized straight into
                // the JSON parameters.
                string[] userCredIds = _credentialStore.GetCredentials(user)
                    .Select(c => WebSafeBase64Converter.Encode(c.Descriptor.Id))
                    .ToArray();

                // Special case during forced-registration mode where an "unregistered user" tries to logon:
                // Providing allowCredentials would cause a wasted authentication request and immediate failure
                // on the NorteRel Client side, so omit allowCredentials and issue a Resident Key (client
                // discoverable) request, then fall back to the registration flow.
                bool isForcedRegistrationUnregistered =
                    string.Equals(settings.AllowLogonWithoutCredential, "Allowed", StringComparison.OrdinalIgnoreCase) &&
                    settings.ForceFidoRegistrationOnFirstLogon &&
                    userCredIds.Length == 0;

                string[] allowCredentialIds;
                // Example: AllowLogonWithoutCredential is "allowed" in any letter case,
                // ForceFidoRegistrationOnFirstLogon is true, and the user has zero credentials, so
                // the flag is true. If the user has even one registered credential, the flag is
                // false and master ids are added.
                if (isForcedRegistrationUnregistered)
                {
                    // userCredIds is empty in this branch, so the allow list sent to the client is
                    // empty.
                    allowCredentialIds = userCredIds;
                    logger.Debug($"RequestChallenge: Excluding master keys because of forced registration mode x unregistered user. userId={userId}");
                }
                else
                {
                    // Avoid duplicates even if the same credential is registered under both user and master
                    string[] masterCredIds = _masterCredentialStore.GetCredentials()
                        .Select(c => WebSafeBase64Converter.Encode(c.Descriptor.Id))
                        .ToArray();
                    // Distinct works on the encoded strings. Example: 2 user ids and 3 master ids,
                    // one of which is also a user id, give 5 concatenated entries and 4 distinct
                    // ones. User ids come first, so their order is kept.
                    allowCredentialIds = userCredIds.Concat(masterCredIds).Distinct().ToArray();
                }

                // Origin is derived from RpId with an https scheme. UV is only "preferred" at this
                // stage. Whether UV is actually required is decided later, in VerifyAssertion,
                // from AllowNonUvKeys and from whether the credential turns out to be a master
                // key.
                StandaloneAuthParams authParams = new StandaloneAuthParams
                {
                    RpId = settings.RpId,
                    Challenge = WebSafeBase64Converter.Encode(challengeBytes),
                    AllowCredentialIds = allowCredentialIds,
                    Timeout = 120000,
                    Origin = $"https://{settings.RpId}",
                    UserVerificationRequirement = "preferred",
                };

                logger.Info($"RequestChallenge completed. userId={userId}, userCreds={userCredIds.Length}, totalAllow={allowCredentialIds.Length}, excludeMaster={isForcedRegistrationUnregistered}");
                // The parameters travel as one JSON string produced by Json.NET from
                // StandaloneAuthParams, so property names on the wire follow that type's
                // serialization.
                return new StandaloneAuthParamResponse
                {
                    Success = true,
                    AuthParameterJson = JsonConvert.SerializeObject(authParams),
                };
            }
            catch (Exception ex)
            {
                // Failures are reported in the response instead of as WCF faults. The caller must
                // check Success before it reads AuthParameterJson.
                logger.Error($"RequestChallenge failed. userId={userId}", ex);
                return new StandaloneAuthParamResponse
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                };
            }
        }

        /// <inheritdoc/>
        public StandaloneVerifyResult VerifyAssertion(
            string userId,
            StandaloneAssertionData assertionData,
            string clientName)
        {
            // Checks run in a fixed order: challenge, rpIdHash, user presence, the UV policy from
            // settings, credential lookup, master-key UV, and then the signature. Sign count and
            // password caches are touched only after every check has passed. The first failing
            // check returns at once with its VerifyFailureReason.
            try
            {
                byte[] userIdBytes = Encoding.UTF8.GetBytes(userId);

                // Explicitly check the challenge in the client data JSON against the server's outstanding values
                string clientDataJson = Encoding.UTF8.GetString(assertionData.ClientDataJson);
                // clientDataJSON is read as a flat map of strings, and only its "challenge" entry
                // is used here. Any parse exception falls through to the outer catch and is
                // reported as Unexpected.
                Dictionary<string, string> clientDataDictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(clientDataJson);
                if (!clientDataDictionary.TryGetValue("challenge", out string responseChallenge))
                {
                    logger.Warn("VerifyAssertion: clientData has no challenge field");
                    return new StandaloneVerifyResult
                    {
                        Success = false,
                        ErrorMessage = "チャレンジ不一致",
                        VerifyFailureReason = AssertionVerifyFailureReason.ChallengeMismatch,
                    };
                }
                // The challenge in clientData is base64url text. It is decoded to bytes and handed
                // to the store under the same user-id key RequestChallenge used. A false result
                // covers a mismatch, an expired challenge and a missing one alike, as the log text
                // records.
                if (!_challengeStore.ConsumeMatchingChallenge(userIdBytes, WebSafeBase64Converter.Decode(responseChallenge)))
                {
                    logger.Warn($"VerifyAssertion: no matching outstanding challenge (mismatch/expired/not found). userId={userId}");
                    return new StandaloneVerifyResult
                    {
                        Success = false,
                        ErrorMessage = "チャレンジ不一致",
                        VerifyFailureReason = AssertionVerifyFailureReason.ChallengeMismatch,
                    };
                }

                // Decoding happens only after the challenge has matched. A malformed
                // authenticatorData throws and ends in the outer catch with Unexpected.
                AuthenticatorData authData = AuthenticatorData.Decode(assertionData.AuthenticatorData);
                StandaloneSettingDefine settings = LoadSettings();

                // rpIdHash validation: candidate RP ID is only settings.RpId
                byte[] expectedRpIdHash;
                // The expected hash is SHA-256 over the UTF-8 bytes of the configured RpId.
                // WebAuthn puts that hash in the first 32 bytes of authenticatorData, so only this
                // one RP id is accepted.
                using (SHA256 sha256 = SHA256.Create())
                {
                    expectedRpIdHash = sha256.ComputeHash(Encoding.UTF8.GetBytes(settings.RpId));
                }
                if (!authData.RpIdHash.SequenceEqual(expectedRpIdHash))
                {
                    logger.Warn("VerifyAssertion: rpIdHash mismatch");
                    return new StandaloneVerifyResult
                    {
                        Success = false,
                        ErrorMessage = "rpIdHash不一致",
                        VerifyFailureReason = AssertionVerifyFailureReason.RpIdHashMismatch,
                    };
                }

                // UP flag validation (user presence could not be confirmed — even the no-PIN-no-biometric logon must have the UP flag set)
                if (!authData.UserIsPresent)
                {
                    // Presence is checked before the UV settings, so an assertion with neither
                    // flag set reports UserPresenceMissing instead of UserVerificationMissing.
                    logger.Warn("VerifyAssertion: UP flag is not set (user presence could not be confirmed)");
                    return new StandaloneVerifyResult
                    {
                        Success = false,
                        ErrorMessage = "ユーザー操作が確認できませんでした",
                        VerifyFailureReason = AssertionVerifyFailureReason.UserPresenceMissing,
                    };
                }

                // UV flag validation: when AllowNonUvKeys is false, require user verification (PIN/biometrics).
                // Non-UV keys (no PIN support) are rejected.
                if (!settings.AllowNonUvKeys && !authData.UserIsVerified)
                {
                    // With AllowNonUvKeys true, this check is skipped for user credentials. Master
                    // keys still meet the separate UV check further down.
                    logger.Warn("VerifyAssertion: UV flag is not set (PIN not entered; U2F allow setting is disabled)");
                    return new StandaloneVerifyResult
                    {
                        Success = false,
                        ErrorMessage = "ユーザー検証が完了していません",
                        VerifyFailureReason = AssertionVerifyFailureReason.UserVerificationMissing,
                    };
                }

                // The entity is rebuilt from userId alone to query the per-user store. It must
                // match the one RequestChallenge built, or the two would read different credential
                // sets.
                var user = new PublicKeyCredentialUserEntity
                {
                    Id = userIdBytes,
                    Name = userId,
                    DisplayName = userId,
                };

                // Find the credential in the user-specific store first
                string credIdStr = WebSafeBase64Converter.Encode(assertionData.CredentialId);
                // The user store is searched first. A credential id present in both stores is
                // therefore handled as a user credential, which means no forced UV and no master
                // password cache.
                PublicKeyCredential targetCredential = _credentialStore.GetCredentials(user)
                    .FirstOrDefault(c => WebSafeBase64Converter.Encode(c.Descriptor.Id) == credIdStr);

                bool isMaster = false;
                StandaloneDeviceCredential masterCred = null;

                // The master store is consulted only when the user store has no entry whose
                // encoded id equals the asserted one.
                if (targetCredential == null)
                {
                    // Could not find under the user-specific store, so search the master key registry
                    targetCredential = _masterCredentialStore.GetCredentials()
                        .FirstOrDefault(c => WebSafeBase64Converter.Encode(c.Descriptor.Id) == credIdStr);
                    if (targetCredential != null)
                    {
                        isMaster = true;
                        // The device entry is looked up separately from the credential. It can be
                        // null even when the credential matched, and then MasterDeviceName and
                        // CredentialAaguid come back null.
                        masterCred = _masterCredentialStore
                            .GetDevices()
                            .FirstOrDefault(d => d.CredentialId == credIdStr);
                    }
                }

                // Still null here means the id is in neither store. No signature is checked,
                // because there is no public key to check it against.
                if (targetCredential == null)
                {
                    logger.Warn($"VerifyAssertion: Credential not found (unregistered for both user and master). credentialId={credIdStr}");
                    return new StandaloneVerifyResult
                    {
                        Success = false,
                        ErrorMessage = "Credentialが見つかりません",
                        VerifyFailureReason = AssertionVerifyFailureReason.CredentialNotFound,
                    };
                }

                // When authenticating with a master key, always require UV=1.
                // Keys that only support U2F (no PIN, always UV=0) are rejected.
                if (isMaster && !authData.UserIsVerified)
                {
                    logger.Warn("VerifyAssertion: UV flag is not set on the master key path (PIN not entered)");
                    return new StandaloneVerifyResult
                    {
                        Success = false,
                        ErrorMessage = "ユーザー検証が完了していません",
                        VerifyFailureReason = AssertionVerifyFailureReason.UserVerificationMissing,
                    };
                }

                // authenticatorData || SHA256(clientDataJSON) — pass verbatim as the signed byte sequence
                byte[] signedData;
                // The signed bytes are authenticatorData followed by SHA-256 of the raw
                // clientDataJSON bytes. Example: a 37-byte authenticatorData (32-byte rpIdHash, 1
                // flag byte, 4-byte count) plus the 32-byte hash gives 69 bytes to verify.
                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] clientDataHash = sha256.ComputeHash(assertionData.ClientDataJson);
                    // The hash covers the raw bytes exactly as received, not the decoded string,
                    // so re-encoding the JSON would change the result.
                    signedData = assertionData.AuthenticatorData.Concat(clientDataHash).ToArray();
                }

                // The stored public key determines the algorithm used to check the signature. A
                // false result is reported as SignatureInvalid, and the store is left unchanged.
                if (!targetCredential.PublicKey.VerifySignature(signedData, assertionData.Signature))
                {
                    logger.Warn($"VerifyAssertion: Signature verification failed (isMaster={isMaster})");
                    return new StandaloneVerifyResult
                    {
                        Success = false,
                        ErrorMessage = "署名検証失敗",
                        VerifyFailureReason = AssertionVerifyFailureReason.SignatureInvalid,
                    };
                }

                // Update sign count
                if (authData.SignCount > 0)
                {
                    // A reported count of 0 leaves the stored count untouched, since WebAuthn uses
                    // 0 for authenticators that keep no counter. The update goes to whichever
                    // store the credential was found in.
                    if (isMaster)
                    {
                        _masterCredentialStore.UpdateSignCount(assertionData.CredentialId, authData.SignCount);
                    }
                    else
                    {
                        _credentialStore.UpdateSignCount(user, assertionData.CredentialId, authData.SignCount);
                    }
                }

                // On the master key path, both RequirePasswordEveryTime and MasterKeyRequirePasswordEveryTime
                // act as the same gate: if either is on, no cached password is returned.
                if (isMaster)
                {
                    // Example: RequirePasswordEveryTime false and
                    // MasterKeyRequirePasswordEveryTime true still take this branch. The cache is
                    // then neither read nor returned.
                    if (settings.RequirePasswordEveryTime || settings.MasterKeyRequirePasswordEveryTime)
                    {
                        logger.Info($"VerifyAssertion succeeded (master key path, password every time). userId={userId}, masterDevice={masterCred?.DeviceName}");
                        return new StandaloneVerifyResult
                        {
                            Success = true,
                            IsMasterKey = true,
                            MasterDeviceName = masterCred?.DeviceName,

                            // Creds are explicitly null too.
                            AllowMasterKeyPasswordCache = false,
                            CryptedPasswordHmac = null,
                            CryptedPasswordAaguid = null,
                            CredentialAaguid = null
                        };
                    }

                    // Cached password for the master key path (looked up per master credential and user).
                    LogonPasswordItem masterLogonInfo = LogonPasswordManager.GetMasterLogonInfo(assertionData.CredentialId, userId);
                    // The AAGUID comes from the master device entry, not from the
                    // authenticatorData just received, so it reflects what was stored at
                    // registration.
                    byte[] credAaguid = null;
                    if (masterCred != null && !String.IsNullOrEmpty(masterCred.Aaguid)) // Note: Here we are referring to AAGUID of masterCred.
                    {
                        // Registration stored the AAGUID as new Guid(bytes).ToString(). Parsing
                        // that text and calling ToByteArray gives back the same 16 bytes.
                        // Unparsable text leaves credAaguid null and does not fail the logon.
                        try { credAaguid = new Guid(masterCred.Aaguid).ToByteArray(); } catch { }
                    }
                    string masterRemotePwdCache = null;
                    // The remote-machine cache is looked up only when the caller names a client.
                    // Otherwise CryptedPasswordRemoteMachine stays null.
                    if (!String.IsNullOrEmpty(clientName))
                    {
                        masterRemotePwdCache = LogonPasswordManager.GetMasterRemoteLogonInfo(assertionData.CredentialId, userId, clientName)
                            ?.RemoteMachineCryptedPassword;
                    }

                    logger.Info($"VerifyAssertion succeeded (master key path, using cache). userId={userId}, masterDevice={masterCred?.DeviceName}, " +
                                $"hasHmacCache={(masterLogonInfo?.CryptedPassword != null)}, hasAaguidCache={(masterLogonInfo?.AaguidCryptedPassword != null)}, hasRemoteCache={(masterRemotePwdCache != null)}");
                    // AllowMasterKeyPasswordCache true tells the caller the cache may be used.
                    // Each cache field can still be null when nothing has been stored for this
                    // credential and user.
                    return new StandaloneVerifyResult
                    {
                        Success = true,
                        IsMasterKey = true,
                        MasterDeviceName = masterCred?.DeviceName,
                        AllowMasterKeyPasswordCache = true,
                        CryptedPasswordHmac = masterLogonInfo?.CryptedPassword,
                        CryptedPasswordAaguid = masterLogonInfo?.AaguidCryptedPassword,
                        CredentialAaguid = credAaguid,
                        CryptedPasswordRemoteMachine = masterRemotePwdCache
                    };
                }

                // On the user path only RequirePasswordEveryTime gates the cache. The result then
                // carries Success alone, and every cache and AAGUID field keeps its default.
                if (settings.RequirePasswordEveryTime)
                {
                    logger.Info($"VerifyAssertion succeeded (normal user path, password every time). userId={userId}");
                    return new StandaloneVerifyResult { Success = true };
                }

                // User-path cache lookups are keyed by the credential id only. The master path
                // also passes userId, because one master key serves many users.
                LogonPasswordItem logonInfo = LogonPasswordManager.GetLogonInfo(assertionData.CredentialId);

                byte[] usrAaguid = null;
                // The AAGUID is taken from this user's device entry. A missing entry or unparsable
                // text leaves usrAaguid null.
                StandaloneDeviceCredential cred = _credentialStore.GetDevices(user)
                    .FirstOrDefault(d => d.CredentialId == credIdStr);
                if (cred != null && !String.IsNullOrEmpty(cred.Aaguid))
                {
                    try { usrAaguid = new Guid(cred.Aaguid).ToByteArray(); } catch { }
                }
                string remotePwdCache = null;
                if (!String.IsNullOrEmpty(clientName))
                {
                    remotePwdCache = LogonPasswordManager.GetRemoteLogonInfo(assertionData.CredentialId, clientName)
                        ?.RemoteMachineCryptedPassword;
                }

                logger.Info($"VerifyAssertion succeeded. userId={userId}, hasHmacCache={(logonInfo?.CryptedPassword != null)}, " +
                            $"hasAaguidCache={(logonInfo?.AaguidCryptedPassword != null)}, hasRemoteCache={(remotePwdCache != null)}");
                return new StandaloneVerifyResult
                {
                    Success = true,
                    CryptedPasswordHmac = logonInfo?.CryptedPassword,
                    CryptedPasswordAaguid = logonInfo?.AaguidCryptedPassword,
                    CredentialAaguid = usrAaguid,
                    CryptedPasswordRemoteMachine = remotePwdCache
                };
            }
            catch (Exception ex)
            {
                // Any exception not handled by a specific check, including store or cache failures
                // after a valid signature, is reported as Unexpected with the exception message.
                logger.Error($"VerifyAssertion failed. userId={userId}", ex);
                return new StandaloneVerifyResult
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                    VerifyFailureReason = AssertionVerifyFailureReason.Unexpected,
                };
            }
        }

        #endregion

        #region Registration processing

        /// <inheritdoc/>
        public StandaloneRegisterParamResponse StartRegister(string userId)
        {
            // Self-service start. StartRegisterCore clears any admin flag for this user, so the
            // finished registration is recorded as "self".
            return StartRegisterCore(userId, isAdmin: false);
        }

        /// <inheritdoc/>
        public bool FinishRegister(string userId, StandaloneAttestationData attestationData)
        {
            // Every rejection returns false, and the reason appears only in the log. The caller
            // cannot tell a challenge mismatch from an rpIdHash or UV failure.
            try
            {
                byte[] userIdBytes = Encoding.UTF8.GetBytes(userId);

                // Explicitly check the challenge in the client data JSON against the server's outstanding values
                string clientDataJson = Encoding.UTF8.GetString(attestationData.ClientDataJson);
                // The registration clientDataJSON is read the same way as in VerifyAssertion. A
                // missing challenge entry is rejected before the CBOR is decoded.
                if (!JsonConvert.DeserializeObject<Dictionary<string, string>>(clientDataJson)
                        .TryGetValue("challenge", out string responseChallenge))
                {
                    logger.Warn("FinishRegister: clientData has no challenge field");
                    return false;
                }
                // The challenge is checked under the user-id key that StartRegisterCore wrote. A
                // challenge issued for another userId, or for a master registration, is not looked
                // up here.
                if (!_challengeStore.ConsumeMatchingChallenge(userIdBytes, WebSafeBase64Converter.Decode(responseChallenge)))
                {
                    logger.Warn($"FinishRegister: no matching outstanding challenge (mismatch/expired/not found). userId={userId}");
                    return false;
                }

                byte[] cborBytes = attestationData.AttestationObject;
                // The attestation object is CBOR. It is decoded with PeterO.Cbor and mapped into
                // AttestationObject, and any decoding error reaches the outer catch and returns
                // false.
                PeterO.Cbor.CBORObject cborObj = PeterO.Cbor.CBORObject.DecodeFromBytes(cborBytes);
                AttestationObject attestationObject = AttestationObject.FromCbor(cborObj);

                // Without authenticator data there is no rpIdHash, flags or attested credential to
                // check, so registration stops here.
                if (attestationObject.AuthenticatorData == null)
                {
                    logger.Warn("FinishRegister: No AuthenticatorData");
                    return false;
                }

                // rpIdHash validation: candidate RP ID is only settings.RpId
                StandaloneSettingDefine settings = LoadSettings();
                // This is the same single-RP-id rule as VerifyAssertion: the hash of the
                // configured RpId must match byte for byte.
                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] expectedRpIdHash = sha256.ComputeHash(Encoding.UTF8.GetBytes(settings.RpId));
                    if (!attestationObject.AuthenticatorData.RpIdHash.SequenceEqual(expectedRpIdHash))
                    {
                        logger.Warn("FinishRegister: rpIdHash mismatch");
                        return false;
                    }
                }

                AttestationData attestedData = attestationObject.AuthenticatorData.AttestationData;
                // A credential id and a public key are both needed to build the stored entry.
                // Without them no later assertion could be verified.
                if (attestedData == null || attestedData.CredentialId == null || attestedData.PublicKey == null)
                {
                    logger.Warn("FinishRegister: AttestationData is invalid");
                    return false;
                }

                // AllowNonUvKeys=false: require UV=1 in the attestation response (keys without PIN support cannot be registered)
                if (!settings.AllowNonUvKeys && !attestationObject.AuthenticatorData.UserIsVerified)
                {
                    // The UV rule is applied after the attested data exists. With AllowNonUvKeys
                    // true, a key that reports UV=0 is registered.
                    logger.Warn("FinishRegister: Rejecting registration without UV flag (AllowNonUvKeys=false; keys without UV support cannot be registered)");
                    return false;
                }

                // TryRemove both reads and clears the flag. Example: an admin start followed by
                // two finishes records "admin" for the first and "self" for the second.
                bool isAdmin = _adminRegistrations.TryRemove(userId, out _);

                string aaguidStr = string.Empty;
                // An AAGUID that is null, not 16 bytes long, or made only of zero bytes is stored
                // as an empty string. Any other value is stored as Guid text.
                if (attestedData.Aaguid != null && attestedData.Aaguid.Length == 16 &&
                    attestedData.Aaguid.Any(b => b != 0))
                {
                    aaguidStr = new Guid(attestedData.Aaguid).ToString();
                }

                // Resolve the authenticating SID (userId) back to the Windows account name (NT Account name) and persist it.
                // If resolution fails, fall back to the SID string so the name is never null.
                string accountName = TryResolveAccountNameFromSid(userId) ?? userId;

                // The entity's Id stays the UTF-8 bytes of userId, the same bytes used for
                // lookups, while Name and DisplayName carry the resolved account name or the raw
                // userId.
                var registerUser = new PublicKeyCredentialUserEntity
                {
                    Id = userIdBytes,
                    Name = accountName,
                    DisplayName = accountName,
                };

                // The public key is kept as base64url of its COSE CBOR encoding, with the
                // algorithm as an integer. Every self or admin registration gets the fixed device
                // name "Security Key", and RegisteredAt is in UTC.
                StandaloneDeviceCredential deviceCredential = new StandaloneDeviceCredential
                {
                    CredentialId = WebSafeBase64Converter.Encode(attestedData.CredentialId),
                    PublicKey = WebSafeBase64Converter.Encode(attestedData.PublicKey.ToCbor().EncodeToBytes()),
                    PublicKeyAlgorithm = attestedData.PublicKey.Algorithm.EncodeToInt(),
                    Aaguid = aaguidStr,
                    DeviceName = "Security Key",
                    SignCount = attestationObject.AuthenticatorData.SignCount,
                    RegisteredAt = DateTime.UtcNow,
                    RegisteredBy = isAdmin ? "admin" : "self",
                };

                // The store's result is passed straight back to the caller. Only success is logged
                // here.
                bool result = _credentialStore.RegisterDevice(registerUser, deviceCredential);
                if (result)
                {
                    logger.Info($"FinishRegister completed. userId={userId}, isAdmin={isAdmin}");
                }

                return result;
            }
            catch (Exception ex)
            {
                logger.Error($"FinishRegister failed. userId={userId}", ex);
                return false;
            }
        }

        /// <inheritdoc/>
        public StandaloneRegisterParamResponse StartRegisterForUser(string targetUserId)
        {
            // Admin-initiated start for another user. It sets the flag that FinishRegister turns
            // into RegisteredBy "admin".
            return StartRegisterCore(targetUserId, isAdmin: true);
        }

        /// <inheritdoc/>
        public StandaloneRegisterParamResponse StartRegisterForMaster(string adminToken)
        {
            // The order matters: the token is checked first, then the count limit, and only then
            // is a challenge created. A rejected call therefore leaves no master challenge behind.
            try
            {
                // Only an elevated administrator (who can read the token) may register a master key; the
                // finish call needs the challenge issued here.
                if (!AdminApiToken.Validate(adminToken))
                {
                    logger.Warn("StartRegisterForMaster: Rejected because the authorization token is invalid.");
                    return new StandaloneRegisterParamResponse
                    {
                        Success = false,
                        ErrorMessage = "管理者の権限を確認できません。",
                    };
                }

                // Reject new registrations at the server boundary once the upper limit (3) is reached.
                const int maxMasterKeys = MasterCredentialStore.MaxDeviceCount;
                // The count is checked only when the challenge is issued. Registrations finishing
                // in between are caught by the store during FinishRegisterForMaster, which maps
                // that rejection to MaxCountExceeded.
                int masterCountBefore = _masterCredentialStore.Count;
                if (masterCountBefore >= maxMasterKeys)
                {
                    string msg = string.Format("マスターキーの登録上限({0}本)に達しています。", maxMasterKeys);
                    logger.Warn("StartRegisterForMaster rejected: " + msg);
                    return new StandaloneRegisterParamResponse
                    {
                        Success = false,
                        ErrorMessage = msg,
                    };
                }

                // The challenge goes under the fixed master key bytes, not under any user or
                // operator id. FinishRegisterForMaster must be called with a challenge issued
                // here.
                byte[] challengeBytes = _challengeStore.CreateChallenge(_masterRegisterChallengeKey);
                StandaloneSettingDefine settings = LoadSettings();

                // Exclude the master keys that are already registered
                string[] excludeCredIds = _masterCredentialStore.GetCredentials()
                    .Select(c => WebSafeBase64Converter.Encode(c.Descriptor.Id))
                    .ToArray();

                // Dummy ID to distinguish the master key from general keys
                byte[] dummyUserIdBytes = Encoding.UTF8.GetBytes("master");

                // UV is always "required" here, whatever AllowNonUvKeys says, and
                // FinishRegisterForMaster enforces the same rule on the response.
                StandaloneRegisterParams regParams = new StandaloneRegisterParams
                {
                    RpId = settings.RpId,
                    RpName = settings.RpName,
                    Challenge = WebSafeBase64Converter.Encode(challengeBytes),
                    UserId = WebSafeBase64Converter.Encode(dummyUserIdBytes),
                    UserName = "(MasterKey)",
                    UserDisplayName = "(MasterKey)",
                    Timeout = 120000,
                    ExcludeCredentials = excludeCredIds,
                    Origin = $"https://{settings.RpId}",
                    UserVerificationRequirement = "required",
                };

                // The count is logged again after the challenge is created. It can differ from
                // masterCountBefore only if another call changed the store in between.
                logger.Info($"StartRegisterForMaster completed. excludeCount={excludeCredIds.Length}, currentMasterCount={_masterCredentialStore.Count}");
                return new StandaloneRegisterParamResponse
                {
                    Success = true,
                    RegisterParameterJson = JsonConvert.SerializeObject(regParams),
                };
            }
            catch (Exception ex)
            {
                logger.Error("StartRegisterForMaster failed", ex);
                return new StandaloneRegisterParamResponse
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                };
            }
        }

        /// <inheritdoc/>
        public StandaloneMasterRegisterResult FinishRegisterForMaster(
             StandaloneAttestationData attestationData, string deviceName, string operatorSid)
        {
            // Failures carry a MasterRegisterErrorKind so the caller can tell challenge and
            // attestation problems, missing UV, limit, duplicate and write errors apart.
            try
            {
                // Explicitly check the challenge in the client data JSON against the server's outstanding values
                string clientDataJson = Encoding.UTF8.GetString(attestationData.ClientDataJson);
                if (!JsonConvert.DeserializeObject<Dictionary<string, string>>(clientDataJson)
                        .TryGetValue("challenge", out string responseChallenge))
                {
                    logger.Warn("FinishRegisterForMaster: clientData has no challenge field");
                    return MasterRegisterFailure(MasterRegisterErrorKind.AttestationInvalid, "チャレンジが見つかりません");
                }
                // The challenge is checked under the shared master key bytes, so it must come from
                // StartRegisterForMaster and not from any per-user start.
                if (!_challengeStore.ConsumeMatchingChallenge(_masterRegisterChallengeKey, WebSafeBase64Converter.Decode(responseChallenge)))
                {
                    logger.Warn("FinishRegisterForMaster: no matching outstanding challenge (mismatch/expired/not found)");
                    return MasterRegisterFailure(MasterRegisterErrorKind.AttestationInvalid, "チャレンジ不一致");
                }

                byte[] cborBytes = attestationData.AttestationObject;
                PeterO.Cbor.CBORObject cborObj = PeterO.Cbor.CBORObject.DecodeFromBytes(cborBytes);
                // This is the same CBOR decoding as FinishRegister. A malformed object throws and
                // is returned as the Other kind with the exception message.
                AttestationObject attestationObject = AttestationObject.FromCbor(cborObj);

                if (attestationObject.AuthenticatorData == null)
                {
                    return MasterRegisterFailure(MasterRegisterErrorKind.AttestationInvalid, "AuthenticatorData がありません");
                }

                // rpIdHash validation: candidate RP ID is only settings.RpId
                StandaloneSettingDefine settings = LoadSettings();
                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] expectedRpIdHash = sha256.ComputeHash(Encoding.UTF8.GetBytes(settings.RpId));
                    if (!attestationObject.AuthenticatorData.RpIdHash.SequenceEqual(expectedRpIdHash))
                    {
                        // An rpIdHash mismatch is reported as AttestationInvalid, the same kind as
                        // a bad challenge.
                        return MasterRegisterFailure(MasterRegisterErrorKind.AttestationInvalid, "rpIdHash 不一致");
                    }
                }

                // Mandatory certification requirement (RP-side protection)
                if (!attestationObject.AuthenticatorData.UserIsVerified)
                {
                    // Unlike FinishRegister, no setting can relax this check. A master key
                    // registered with UV=0 is rejected as UvNotPresent.
                    logger.Warn("FinishRegisterForMaster: UV flag is not set (rejecting registration without PIN/biometric authentication)");
                    return MasterRegisterFailure(MasterRegisterErrorKind.UvNotPresent,
                        "ユーザー検証(PIN/生体)が完了していません。マスターキーはUV必須です。");
                }

                AttestationData attestedData = attestationObject.AuthenticatorData.AttestationData;
                if (attestedData == null || attestedData.CredentialId == null || attestedData.PublicKey == null)
                {
                    // A missing credential id or public key is rejected before any name is
                    // generated or the store is touched.
                    return MasterRegisterFailure(MasterRegisterErrorKind.AttestationInvalid, "AttestationData が不正です");
                }

                string aaguidStr = string.Empty;
                if (attestedData.Aaguid != null && attestedData.Aaguid.Length == 16 &&
                    attestedData.Aaguid.Any(b => b != 0))
                {
                    aaguidStr = new Guid(attestedData.Aaguid).ToString();
                }

                // A null or empty name gets a generated unique one, and any other name is cut to
                // the maximum length. RegisteredBy is always "admin" on this path.
                StandaloneDeviceCredential deviceCredential = new StandaloneDeviceCredential
                {
                    CredentialId = WebSafeBase64Converter.Encode(attestedData.CredentialId),
                    PublicKey = WebSafeBase64Converter.Encode(attestedData.PublicKey.ToCbor().EncodeToBytes()),
                    PublicKeyAlgorithm = attestedData.PublicKey.Algorithm.EncodeToInt(),
                    Aaguid = aaguidStr,
                    DeviceName = string.IsNullOrEmpty(deviceName) ? GenerateUniqueMasterDeviceName() : ClampDeviceName(deviceName),
                    SignCount = attestationObject.AuthenticatorData.SignCount,
                    RegisteredAt = DateTime.UtcNow,
                    RegisteredBy = "admin",
                };

                // Registration (the store rejects with InvalidOperationException: machine limit / duplicate)
                bool result;
                try
                {
                    // The store can refuse in two ways: it returns false for a failed write, or it
                    // throws InvalidOperationException for a limit or duplicate rejection.
                    result = _masterCredentialStore.RegisterDevice(deviceCredential);
                }
                catch (InvalidOperationException ioe)
                {
                    // The exception kind is chosen from the message text alone. A message
                    // containing the tested substring maps to MaxCountExceeded, and every other
                    // message maps to DuplicateCredential.
                    MasterRegisterErrorKind kind = ioe.Message.Contains("上限")
                        ? MasterRegisterErrorKind.MaxCountExceeded
                        : MasterRegisterErrorKind.DuplicateCredential;
                    logger.Warn($"FinishRegisterForMaster: Rejected by store layer ({kind}): {ioe.Message}");
                    return MasterRegisterFailure(kind, ioe.Message);
                }

                if (!result)
                {
                    // A false return from the store is treated as a failed write to the master key
                    // file.
                    return MasterRegisterFailure(MasterRegisterErrorKind.IOError, "マスターキーファイルの書き込みに失敗しました");
                }

                // Administrative log (Windows event log). Resolve the operator SID to her/his account name.
                string opAccount = TryResolveAccountNameFromSid(operatorSid) ?? (operatorSid ?? "(unknown)");
                // The count written to the event log is read after registration, so it already
                // includes the new key.
                NorteRelEventLogger.WriteMasterKeyRegistered(deviceCredential.DeviceName, opAccount, _masterCredentialStore.Count);

                logger.Info($"FinishRegisterForMaster completed. credentialId={deviceCredential.CredentialId}, deviceName={deviceCredential.DeviceName}");
                return new StandaloneMasterRegisterResult
                {
                    Success = true,
                    CredentialId = deviceCredential.CredentialId,
                    ErrorKind = MasterRegisterErrorKind.None,
                };
            }
            catch (Exception ex)
            {
                logger.Error("FinishRegisterForMaster failed", ex);
                // Anything not caught above, such as a CBOR or settings error, is reported as the
                // Other kind.
                return MasterRegisterFailure(MasterRegisterErrorKind.Other, ex.Message);
            }
        }

        /// <inheritdoc/>
        public bool RemoveMasterDevice(string credentialId, string operatorSid, string adminToken)
        {
            // The token is checked before the id is validated, so an unauthorized caller gets
            // false without learning whether the id exists.
            try
            {
                if (!AdminApiToken.Validate(adminToken))
                {
                    logger.Warn("RemoveMasterDevice: Rejected because the authorization token is invalid.");
                    return false;
                }

                // A null or empty id returns false with no log entry.
                if (string.IsNullOrEmpty(credentialId))
                {
                    return false;
                }

                // Capture the device name and current count before removal for logging.
                StandaloneDeviceCredential target = _masterCredentialStore
                    .GetDevices()
                    .FirstOrDefault(d => d.CredentialId == credentialId);

                // The entry is looked up before removal so that its device name is still available
                // for the event log afterwards.
                if (target == null)
                {
                    logger.Warn($"RemoveMasterDevice: Target not found. credentialId={credentialId}");
                    return false;
                }

                // The password cache and the event log are touched only when the store reports a
                // removal.
                bool result = _masterCredentialStore.RemoveCredentialById(credentialId);

                if (result)
                {
                    // Also delete the paired master-key password cache.
                    try
                    {
                        // The cache call takes the raw credential id bytes, so the base64url id is
                        // decoded first. A cache failure is only logged and does not change the
                        // true result.
                        LogonPasswordManager.RemoveMasterLogonInfoByCredentialId(WebSafeBase64Converter.Decode(credentialId));
                    }
                    catch (Exception cacheEx)
                    {
                        logger.Warn($"Failed to delete the master key password cache. credentialId={credentialId}", cacheEx);
                    }

                    // Administrative log: resolve the operator’s SID to their account name.
                    string opAccount = TryResolveAccountNameFromSid(operatorSid) ?? (operatorSid ?? "(unknown)");
                    // The count is read after removal, so it reflects the remaining master keys.
                    NorteRelEventLogger.WriteMasterKeyRemoved(target.DeviceName, opAccount, _masterCredentialStore.Count);
                }

                return result;
            }
            catch (Exception ex)
            {
                logger.Error($"RemoveMasterDevice failed. credentialId={credentialId}", ex);
                return false;
            }
        }

        /// <inheritdoc/>
        public bool UpdateMasterDeviceName(string credentialId, string newName, string operatorSid, string adminToken)
        {
            try
            {
                // The same token gate as the other master-key management calls is applied before
                // any lookup.
                if (!AdminApiToken.Validate(adminToken))
                {
                    logger.Warn("UpdateMasterDeviceName: Rejected because the authorization token is invalid.");
                    return false;
                }

                if (string.IsNullOrEmpty(credentialId))
                {
                    return false;
                }

                // Enforce the 64-character limit
                newName = ClampDeviceName(newName);

                // Get old name (for logging during rename)
                StandaloneDeviceCredential target = _masterCredentialStore
                    .GetDevices()
                    .FirstOrDefault(d => d.CredentialId == credentialId);
                // The old name is read before the update, because the event log records both
                // names.
                if (target == null)
                {
                    logger.Warn($"UpdateMasterDeviceName: Target not found. credentialId={credentialId}");
                    return false;
                }
                string oldName = target.DeviceName;

                // newName has already been clamped, and a null or empty value passes through
                // ClampDeviceName unchanged to the store.
                bool result = _masterCredentialStore.UpdateDeviceName(credentialId, newName);

                if (result)
                {
                    string opAccount = TryResolveAccountNameFromSid(operatorSid) ?? (operatorSid ?? "(unknown)");
                    // The rename is logged only when the store reports success.
                    NorteRelEventLogger.WriteMasterKeyRenamed(oldName, newName, opAccount);
                }

                return result;
            }
            catch (Exception ex)
            {
                logger.Error($"UpdateMasterDeviceName failed. credentialId={credentialId}", ex);
                return false;
            }
        }

        /// <summary>
        /// Builds a default master device name that no existing master device uses. Example: with
        /// "Master Key" and "Master Key (2)" already present, the loop tries 2 and then returns
        /// "Master Key (3)". Null names count as empty strings.
        /// </summary>
        private string GenerateUniqueMasterDeviceName()
        {
            var existingNames = _masterCredentialStore.GetDevices()
                .Select(d => d.DeviceName ?? string.Empty)
                .ToList();

            const string baseName = "Master Key";
            if (!existingNames.Contains(baseName)) return baseName;

            // Suffixes start at 2, so the unsuffixed base name acts as the first in the series.
            int n = 2;
            while (true)
            {
                string candidate = string.Format("{0} ({1})", baseName, n);
                if (!existingNames.Contains(candidate)) return candidate;
                n++;
            }
        }

        /// <summary>
        /// Builds the failure result shared by every early return in FinishRegisterForMaster.
        /// CredentialId is left unset.
        /// </summary>
        private static StandaloneMasterRegisterResult MasterRegisterFailure(
            MasterRegisterErrorKind kind, string message)
        {
            return new StandaloneMasterRegisterResult
            {
                Success = false,
                ErrorKind = kind,
                ErrorMessage = message,
            };
        }

        #endregion

        #region NorteRel Client → Service (non-FIDO) notification processing

        /// <inheritdoc/>
        public void NotifyLoggedOnDevice(string deviceKey, string accountName, string authenticatorName)
        {
            // The notification is logged before the handlers run, so it is recorded even if a
            // handler throws.
            logger.Info($"NotifyLoggedOnDevice received. DeviceKey={deviceKey}, AccountName={accountName}, AuthenticatorName={authenticatorName}");
            try
            {
                // The static event is raised synchronously on the WCF call thread, with this
                // instance as sender, and is skipped when nothing is subscribed. If a handler
                // throws, the handlers after it in the invocation list do not run.
                LoggedOnByDevice?.Invoke(this, new LoggedOnDeviceEventArgs
                {
                    DeviceKey = deviceKey,
                    AccountName = accountName,
                    AuthenticatorName = authenticatorName,
                });
            }
            catch (Exception ex)
            {
                // Handler exceptions are neither propagated nor retried.
                logger.Warn("NotifyLoggedOnDevice handler invocation failed", ex);
            }
        }

        #endregion

        #region Device recovery code generation/verification/destruction

        /// <inheritdoc/>
        public StandaloneRecoveryCodeIssueResult IssueRecoveryCodes(string issuerSid, int count, string adminToken)
        {
            try
            {
                // The token is checked first, so an unauthorized call neither reads nor replaces
                // the stored codes.
                if (!AdminApiToken.Validate(adminToken))
                {
                    logger.Warn("IssueRecoveryCodes: Rejected because the authorization token is invalid.");
                    return new StandaloneRecoveryCodeIssueResult
                    {
                        Success = false,
                        ErrorMessage = "管理者の権限を確認できません。",
                    };
                }

                // A count of zero or below falls back to 10 codes.
                if (count <= 0)
                {
                    count = 10;
                }

                StandaloneRecoveryCodes existing = MachineRecoveryCodeStore.Load();
                // Remaining codes of the current set are counted before anything is replaced, so
                // the event log can report how many usable codes were discarded.
                int previousRemaining = existing != null ? RecoveryCodeManager.RemainingCount(existing) : 0;

                var (codes, plainCodes) = RecoveryCodeManager.Generate(issuerSid, count, 200000);
                // The new set replaces the whole stored set, so every previously issued code, used
                // or not, is gone after this call.
                MachineRecoveryCodeStore.Save(codes);

                bool replaced = existing != null;
                // Having a stored set, even one with no codes left, is enough to make this a
                // reissue.
                logger.Info($"Device recovery code {(replaced ? "re" : "")}issuance completed. issuerSid={issuerSid}, count={count}, previousRemaining={previousRemaining}");

                string issuerAccount = TryResolveAccountNameFromSid(issuerSid) ?? issuerSid;
                if (replaced)
                {
                    // A reissue logs the old remaining count, the old total and the new count. A
                    // first issue logs only the new count.
                    NorteRelEventLogger.WriteRecoveryCodeReissued(
                        MachineTargetLabel,
                        previousRemaining,
                        existing?.Codes?.Count ?? 0,
                        count,
                        issuerAccount);
                }
                else
                {
                    NorteRelEventLogger.WriteRecoveryCodeIssued(MachineTargetLabel, count, issuerAccount);
                }

                // The plain codes leave the service only in this response. The store receives the
                // generated codes object.
                return new StandaloneRecoveryCodeIssueResult
                {
                    Success = true,
                    PlainCodes = plainCodes.ToArray(),
                    PreviousRemaining = previousRemaining,
                };
            }
            catch (Exception ex)
            {
                logger.Error("IssueRecoveryCodes failed", ex);
                return new StandaloneRecoveryCodeIssueResult
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                };
            }
        }

        /// <inheritdoc/>
        public bool RevokeRecoveryCodes(string issuerSid, string adminToken)
        {
            try
            {
                // Revocation also requires the admin token. Without it, nothing is loaded or
                // cleared.
                if (!AdminApiToken.Validate(adminToken))
                {
                    logger.Warn("RevokeRecoveryCodes: Rejected because the authorization token is invalid.");
                    return false;
                }

                StandaloneRecoveryCodes existing = MachineRecoveryCodeStore.Load();
                if (existing == null)
                {
                    // With no stored set there is nothing to revoke, and false is returned without
                    // an event log entry.
                    return false;
                }

                int remainingBefore = RecoveryCodeManager.RemainingCount(existing);
                int totalBefore = existing.Codes?.Count ?? 0;

                // Saving null clears the stored set, after which GetRecoveryCodeStatus reports
                // Issued false.
                MachineRecoveryCodeStore.Save(null);
                NorteRelEventLogger.WriteRecoveryCodeRevoked(
                    MachineTargetLabel,
                    remainingBefore,
                    totalBefore,
                    TryResolveAccountNameFromSid(issuerSid) ?? issuerSid);
                return true;
            }
            catch (Exception ex)
            {
                logger.Error("RevokeRecoveryCodes failed", ex);
                return false;
            }
        }

        /// <inheritdoc/>
        public StandaloneRecoveryCodeStatus GetRecoveryCodeStatus()
        {
            try
            {
                // No token is required to read the status.
                StandaloneRecoveryCodes existing = MachineRecoveryCodeStore.Load();
                if (existing == null)
                {
                    return new StandaloneRecoveryCodeStatus
                    {
                        Issued = false,
                        Remaining = 0,
                        Total = 0,
                    };
                }
                return new StandaloneRecoveryCodeStatus
                {
                    Issued = true,
                    Remaining = RecoveryCodeManager.RemainingCount(existing),
                    Total = existing.Codes?.Count ?? 0,
                    IssuedAt = existing.IssuedAt,
                };
            }
            catch (Exception ex)
            {
                // On any error the status reports Issued false and leaves the counts at their
                // defaults.
                logger.Error("GetRecoveryCodeStatus failed", ex);
                return new StandaloneRecoveryCodeStatus
                {
                    Issued = false,
                };
            }
        }

        /// <inheritdoc/>
        public StandaloneVerifyResult VerifyRecoveryCode(string code, string clientName, string forUserId)
        {
            // Verification is split in two: this call only checks the code and returns the matched
            // entry's id. ConfirmRecoveryCodeUsed must follow, with that id, to record the use.
            try
            {
                StandaloneRecoveryCodes store = MachineRecoveryCodeStore.Load();
                // A null store reaches Verify as is, and the NotIssued status shown below is how
                // the caller learns that no codes exist.
                RecoveryCodeVerifyResult result = RecoveryCodeManager.Verify(store, code, clientName);

                string opAccount = TryResolveAccountNameFromSid(forUserId) ?? forUserId;
                if (result.Status != RecoveryCodeVerifyStatus.Succeeded)
                {
                    string reason;
                    // AlreadyUsed and NotIssued get their own reasons. Any other non-success
                    // status, including ones not listed here, is reported as a mismatch.
                    switch (result.Status)
                    {
                        case RecoveryCodeVerifyStatus.AlreadyUsed:
                            reason = "the code has already been used";
                            break;
                        case RecoveryCodeVerifyStatus.NotIssued:
                            reason = "no recovery codes have been issued on this device";
                            break;
                        default:
                            reason = "the code does not match";
                            break;
                    }
                    // Every failed recovery attempt is written to the event log before the result
                    // is returned.
                    NorteRelEventLogger.WriteRecoveryCodeLogonFailure(opAccount, -1, reason, forUserId);

                    return new StandaloneVerifyResult
                    {
                        Success = false,
                        ErrorMessage = reason,
                        RecoveryCodeStatus = result.Status,
                    };
                }

                // Verify() only decides whether the code passes; marking it as used is persisted separately in ConfirmRecoveryCodeUsed.
                // Here, just return the ID of the matched entry.
                return new StandaloneVerifyResult
                {
                    Success = true,
                    MatchedRecoveryCodeId = result.MatchedEntry.Id,
                };
            }
            catch (Exception ex)
            {
                logger.Error("VerifyRecoveryCode failed", ex);
                return new StandaloneVerifyResult
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                };
            }
        }

        /// <inheritdoc/>
        public bool ConfirmRecoveryCodeUsed(string codeId, string clientName, string forUserId)
        {
            try
            {
                // A null or empty id returns false before the store is touched.
                if (string.IsNullOrEmpty(codeId))
                {
                    return false;
                }

                // MarkUsed records the use with the UTC time, the client name and the user id.
                // False means no entry with this id was found.
                if (!MachineRecoveryCodeStore.MarkUsed(codeId, DateTime.UtcNow, clientName, forUserId))
                {
                    logger.Warn($"ConfirmRecoveryCodeUsed: Target entry not found. codeId={codeId}");
                    return false;
                }

                // The store is reloaded after marking, so the remaining count in the success log
                // already excludes the code just used.
                StandaloneRecoveryCodes store = MachineRecoveryCodeStore.Load();
                int remaining = RecoveryCodeManager.RemainingCount(store);
                int total = store?.Codes?.Count ?? 0;
                string opAccount = TryResolveAccountNameFromSid(forUserId) ?? forUserId;
                NorteRelEventLogger.WriteRecoveryCodeLogonSuccess(opAccount, -1, codeId, remaining, total, clientName, forUserId);

                return true;
            }
            catch (Exception ex)
            {
                logger.Error("ConfirmRecoveryCodeUsed failed", ex);
                return false;
            }
        }

        /// <summary>Human-readable name of the device-recovery-code target, used in event-log entries.</summary>
        private static string MachineTargetLabel => System.Environment.MachineName + " (device)";

        #endregion

        #region Credential deletion

        /// <inheritdoc/>
        public bool DeleteCredential(string userId, string credentialId, string adminToken)
        {
            try
            {
                // The token is checked before any store access.
                if (!AdminApiToken.Validate(adminToken))
                {
                    logger.Warn("DeleteCredential: Rejected because the authorization token is invalid.");
                    return false;
                }

                // The entity carries the UTF-8 user id as Id, the same conversion used by the
                // verify and registration paths.
                var user = new PublicKeyCredentialUserEntity
                {
                    Id = System.Text.Encoding.UTF8.GetBytes(userId),
                    Name = userId,
                };

                // The password cache is only cleared when the store reports that a credential was
                // removed.
                bool result = _credentialStore.RemoveCredentialById(user, credentialId);

                if (result)
                {
                    // Deleting the registration also deletes the paired password cache.
                    // Failures are not treated as errors in the deletion itself.
                    try
                    {
                        // The base64url id is decoded to raw bytes for the cache call. A cache
                        // failure is logged, and the deletion still returns true.
                        LogonPasswordManager.RemoveLogonInfo(WebSafeBase64Converter.Decode(credentialId));
                    }
                    catch (Exception cacheEx)
                    {
                        logger.Warn($"Failed to delete the password cache. credentialId={credentialId}", cacheEx);
                    }

                    logger.Info($"DeleteCredential completed. userId={userId}, credentialId={credentialId}");
                }
                else
                {
                    logger.Warn($"DeleteCredential: Target not found. userId={userId}, credentialId={credentialId}");
                }

                return result;
            }
            catch (Exception ex)
            {
                logger.Error($"DeleteCredential failed. userId={userId}, credentialId={credentialId}", ex);
                return false;
            }
        }

        #endregion

        #region Private helper methods

        /// <summary>
        /// Shared start for self and admin registration, differing only in the admin flag it sets
        /// or clears. The challenge, exclude list and parameters are built the same way for both.
        /// </summary>
        private StandaloneRegisterParamResponse StartRegisterCore(string userId, bool isAdmin)
        {
            try
            {
                byte[] userIdBytes = Encoding.UTF8.GetBytes(userId);
                // The challenge is stored under the UTF-8 user id, which FinishRegister must
                // reproduce from the same userId string.
                byte[] challengeBytes = _challengeStore.CreateChallenge(userIdBytes);
                StandaloneSettingDefine settings = LoadSettings();

                var user = new PublicKeyCredentialUserEntity { Id = userIdBytes, Name = userId, DisplayName = userId };
                // The user's existing credential ids are sent as exclusions. Master keys are not
                // excluded, so an authenticator holding a master credential can still register as
                // a user credential.
                string[] excludeCredIds = _credentialStore.GetCredentials(user)
                    .Select(c => WebSafeBase64Converter.Encode(c.Descriptor.Id))
                    .ToArray();

                // The flag is written when the challenge is issued. If two starts for one user
                // overlap, the later call decides what FinishRegister records.
                if (isAdmin)
                {
                    _adminRegistrations[userId] = true;
                }
                else
                {
                    _adminRegistrations.TryRemove(userId, out _);
                }

                // The UV requirement follows AllowNonUvKeys: "discouraged" when non-UV keys are
                // allowed and "required" otherwise, matching the check in FinishRegister.
                StandaloneRegisterParams regParams = new StandaloneRegisterParams
                {
                    RpId = settings.RpId,
                    RpName = settings.RpName,
                    Challenge = WebSafeBase64Converter.Encode(challengeBytes),
                    UserId = WebSafeBase64Converter.Encode(userIdBytes),
                    UserName = userId,
                    UserDisplayName = userId,
                    Timeout = 120000,
                    ExcludeCredentials = excludeCredIds,
                    Origin = $"https://{settings.RpId}",
                    UserVerificationRequirement = settings.AllowNonUvKeys ? "discouraged" : "required",
                };

                logger.Info($"StartRegisterCore completed. userId={userId}, isAdmin={isAdmin}, allowNonUvKeys={settings.AllowNonUvKeys}");
                return new StandaloneRegisterParamResponse
                {
                    Success = true,
                    RegisterParameterJson = JsonConvert.SerializeObject(regParams),
                };
            }
            catch (Exception ex)
            {
                logger.Error($"StartRegisterCore failed. userId={userId}", ex);
                return new StandaloneRegisterParamResponse
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                };
            }
        }

        /// <summary>
        /// Cuts a device name to StandaloneDeviceCredential.MaxDeviceNameLength characters.
        /// Example, with a limit of 64: a 70-character name keeps its first 64 characters, and
        /// shorter names pass unchanged.
        /// </summary>
        private static string ClampDeviceName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                // Null and empty input are returned as they are. FinishRegisterForMaster checks
                // for them first and generates a name instead.
                return name;
            }

            const int maxLength = StandaloneDeviceCredential.MaxDeviceNameLength;
            if (name.Length > maxLength)
            {
                return name.Substring(0, maxLength);
            }

            return name;
        }

        /// <summary>
        /// Resolves a SID string ("S-1-..." etc.) into a displayable account name. Returns null if resolution fails.
        /// The NT account name is formatted for display by AzureAdIdentityHelper.
        /// </summary>
        /// <param name="sidString">SID string (can be null or empty)</param>
        /// <returns>The display account name. On resolution failure / non-SID input: null</returns>
        internal static string TryResolveAccountNameFromSid(string sidString)
        {
            if (string.IsNullOrEmpty(sidString))
            {
                return null;
            }
            // Text not starting with "S-" (in any case) returns null without calling Windows, so
            // callers fall back to the raw value.
            if (!sidString.StartsWith("S-", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            try
            {
                // Parsing or translation can throw, for example when a SID has no mapped account.
                // Every such error is caught below and turned into null.
                SecurityIdentifier sid = new SecurityIdentifier(sidString);
                NTAccount ntAccount = (NTAccount)sid.Translate(typeof(NTAccount));
                string raw = ntAccount?.Value;
                if (string.IsNullOrEmpty(raw))
                {
                    // An empty result is returned as it is. Callers' ?? fallbacks apply only to
                    // null, not to an empty string.
                    return raw;
                }

                // Both the SID and the raw account name go to FormatListDisplayName, which
                // produces the display text returned to callers.
                return Misaria.Norterel.FidoStandalone.Common.Environment.AzureAdIdentityHelper.FormatListDisplayName(sidString, raw);
            }
            catch (Exception ex)
            {
                logger.Debug($"Failed to resolve SID to NTAccount. SID={sidString}, Reason={ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Reads the settings file on every call and never caches it, so a saved change applies to
        /// the next request. A missing file, a read or parse error, or JSON that deserializes to
        /// null all give default settings.
        /// </summary>
        private StandaloneSettingDefine LoadSettings()
        {
            try
            {
                string settingsPath = StandalonePathConst.SettingsFile;
                if (File.Exists(settingsPath))
                {
                    string json = File.ReadAllText(settingsPath, Encoding.UTF8);
                    // A file containing only null deserializes to null, and the ?? turns that into
                    // defaults as well.
                    return JsonConvert.DeserializeObject<StandaloneSettingDefine>(json)
                           ?? new StandaloneSettingDefine();
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to load the settings file. Using default settings.", ex);
            }

            return new StandaloneSettingDefine();
        }

        /// <inheritdoc/>
        public bool SaveSettings(string settingsJson, string adminToken)
        {
            try
            {
                // Settings can only be written by a caller holding a valid admin token. A rejected
                // call leaves the file as it was.
                if (!AdminApiToken.Validate(adminToken))
                {
                    logger.Warn("SaveSettings: Rejected the save-settings request because the authorization token is invalid (called from something other than an elevated administrator process, or the token was not generated).");
                    return false;
                }

                if (String.IsNullOrEmpty(settingsJson))
                {
                    logger.Warn("SaveSettings: Rejected because empty settings were passed.");
                    return false;
                }

                // The payload must deserialize into StandaloneSettingDefine. Null or unparsable
                // input is refused before anything is written.
                StandaloneSettingDefine settings = JsonConvert.DeserializeObject<StandaloneSettingDefine>(settingsJson);
                if (settings == null)
                {
                    logger.Warn("SaveSettings: Rejected because the settings JSON could not be parsed.");
                    return false;
                }

                // RpId feeds every rpIdHash check and every Origin sent to clients, so the saved
                // value is replaced with this fixed string whatever the JSON contained.
                settings.RpId = "standalone.norterel.local"; // Force RpId to a fixed value for safety.

                // The settings are serialized again with indentation and written through
                // SettingsFileLocker. LoadSettings reads the same file on the next call.
                bool result = SettingsFileLocker.WriteUnderLock(JsonConvert.SerializeObject(settings, Formatting.Indented));
                if (result)
                {
                    logger.Info("SaveSettings: Settings saved.");
                }
                else
                {
                    logger.Error("SaveSettings: Failed to write the settings.");
                }

                return result;
            }
            catch (Exception ex)
            {
                logger.Error("SaveSettings: An exception occurred during the save-settings process.", ex);
                return false;
            }
        }

        #endregion
    }
}
