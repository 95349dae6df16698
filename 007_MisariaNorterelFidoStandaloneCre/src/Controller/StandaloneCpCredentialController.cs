/*
 * Drives FIDO logon and enrollment inside a credential provider process by resolving a typed user
 * name to a SID, running authentication or registration against a security key, and handing each
 * verification step to a separate service over WCF. Local sessions talk to USB HID keys through
 * HidUsbDeviceManager. Remote sessions call the Windows WebAuthn API with the logon UI window as
 * the dialog's parent. Each flow first asks the service for parameters (challenge, RP ID, allowed
 * or excluded credential IDs, timeout), then drives the key, then sends the result back for
 * verification or storage. After a successful assertion, the hmac-secret output, the credential's
 * AAGUID or the remote client name is tried to decrypt a cached password, and other methods write,
 * remove and recover that cache. Failures are written to the log and the event log and rethrown as
 * InvalidOperationException with a localized message, except cancellation, which surfaces as
 * Fido2AbortException.
 */
namespace Misaria.Norterel.FidoStandalone.CredentialProvider.Controller
{
    using Misaria.Norterel.FidoStandalone.Common.Define;
    using Misaria.Norterel.FidoStandalone.Common.Environment;
    using Misaria.Norterel.FidoStandalone.Common.Logging;
    using Misaria.Norterel.FidoStandalone.Common.Security;
    using Misaria.Norterel.FidoStandalone.Common.Store;
    using Misaria.Norterel.FidoStandalone.Common.Wcf;
    using Misaria.Norterel.FidoStandalone.CredentialProvider.Properties;
    using Misaria.Norterel.Fido2;
    using Misaria.Norterel.Fido2.Data;
    using Misaria.Norterel.Fido2.Device;
    using Misaria.Norterel.Fido2.Device.Hid;
    using Misaria.Norterel.Fido2.Extensions.Modules;
    using Misaria.Norterel.Fido2.Network.Data;
    using Misaria.Norterel.Fido2.Utils;
    using Misaria.Norterel.Fido2.Utils.Encoding;
    using Misaria.Norterel.Fido2.Utils.Serialize;
    using Misaria.Norterel.Standalone.Common.Security;
    using Misaria.Norterel.WinWebAuthnApi;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// ログオン試行ごとに使い捨てで生成される CP 側の FIDO 認証コントローラ。
    /// Service の WCF を介してチャレンジ取得・assertion 検証・登録を行い、
    /// キャッシュされたパスワードを復号する。
    /// </summary>
    public class StandaloneCpCredentialController
    {
        /// <summary>
        /// Class logger used for flow tracing in every method below. Several messages include user
        /// IDs, account names and device keys, so the configured log level decides how much of that
        /// reaches the log.
        /// </summary>
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(StandaloneCpCredentialController));
        /// <summary>
        /// Named logger "Fido2Lib" that receives the FIDO library's own debug output once the
        /// static constructor has wired it up, so its verbosity can be configured apart from this
        /// class's logger.
        /// </summary>
        private static readonly log4net.ILog fido2Logger = log4net.LogManager.GetLogger("Fido2Lib");

        // hmac-secret 拡張に渡す固定 salt
        private static readonly byte[] HmacSecretSalt = VulnerableCipher.Decrypt(0x00, new byte[32] /* placeholder */);

        // Fido2Lib のデバッグログを log4net（Fido2Lib）に接続する。
        static StandaloneCpCredentialController()
        {
            // The static constructor runs once per process before the first use of this class, so
            // the library-wide debug logger is set before any device manager is created. The
            // setting is global, not per controller instance.
            Misaria.Norterel.Fido2.Fido2LibDebugLogSetting.Logger = new Log4netFido2Logger(fido2Logger);
        }

        /// <summary>
        /// 入力されたユーザー名を解決し、対象アカウントが FIDO 資格情報を登録済みか確認する。
        /// </summary>
        public AccountResolveResult ResolveAndCheckAccount(string inputName)
        {
            // Null, empty or whitespace-only input is rejected before any lookup, so the caller
            // can tell an empty field from an unknown account.
            if (string.IsNullOrWhiteSpace(inputName))
            {
                return new AccountResolveResult { Status = AccountResolveStatus.Empty };
            }

            // The input is qualified by the logon target convention first. Both the qualified and
            // the raw form are tried in the cache lookups below, because a cache entry may have
            // been stored under either.
            var qualified = LogonTargetConvention.QualifyName(inputName);
            logger.Debug($"ResolveAndCheckAccount: input='{inputName}' → qualified='{qualified}'");

            // First attempt is live resolution of the qualified name. A null result sends the
            // method through the offline fallbacks in fixed order: UPN cache, then SID-name cache,
            // then local profiles.
            var account = AccountNameResolver.Resolve(qualified);

            // 解決に失敗し入力に @ が含まれていれば、UPN キャッシュ（AD.json）で SAM に変換して再解決する
            if (account == null)
            {
                // The qualified form is tried before the raw input. TryConvertUpnToSamViaCache
                // returns null at once for any name without '@', so plain SAM names skip this step
                // at no cost.
                var upnResolved = TryConvertUpnToSamViaCache(qualified) ?? TryConvertUpnToSamViaCache(inputName);
                if (upnResolved != null)
                {
                    logger.Debug($"ResolveAndCheckAccount: UPN→SAM(cache) '{qualified}' → '{upnResolved}'");
                    // The SAM name from the cache still goes through the live resolver, so a
                    // cached entry for an account that no longer resolves leaves account null and
                    // falls through to the SID caches.
                    account = AccountNameResolver.Resolve(upnResolved);
                }
            }

            // それでも失敗した場合は SID→ユーザー名キャッシュ、次にプロファイルから照合する
            if (account == null)
            {
                // Loaded here only to report its size and its names in the debug log. The lookups
                // below make their own SidNameCache calls.
                var sidToNameMap = SidNameCache.Load();
                logger.Debug($"ResolveAndCheckAccount: starting offline fallback. SidNameCache count={sidToNameMap.Count} (path={StandalonePathConst.SidNameCacheFile})");
                // Reverse lookup from name to SID, again qualified form first and raw input
                // second.
                var cachedSid = SidNameCache.LookupSidByName(qualified) ?? SidNameCache.LookupSidByName(inputName);
                if (cachedSid != null)
                {
                    // When the cache holds the SID but no name for it, the qualified input becomes
                    // the normalized account name.
                    var cachedName = SidNameCache.Lookup(cachedSid) ?? qualified;
                    logger.Info($"ResolveAndCheckAccount: name→SID(cache) matched '{qualified}' → sid={cachedSid}, name={cachedName}");
                    account = new AccountNameResolver.ResolvedAccount { Sid = cachedSid, NormalizedName = cachedName };
                }
                else
                {
                    // Dumps every cached name into the debug entry so a failed match can be
                    // diagnosed from the log alone.
                    logger.Debug($"ResolveAndCheckAccount: name→SID(cache) no match. qualified='{qualified}', input='{inputName}'. names in cache=[{string.Join(", ", sidToNameMap.Values)}]");
                    // Last resort: match the qualified name against local user profiles without a
                    // directory lookup. The qualified input is kept as the account name because
                    // this lookup yields only a SID.
                    var sidFromProfile = LocalUserEnumerator.ResolveSidByNameOffline(qualified);
                    if (sidFromProfile != null)
                    {
                        logger.Info($"ResolveAndCheckAccount: name→SID(profile) matched '{qualified}' → sid={sidFromProfile}");
                        account = new AccountNameResolver.ResolvedAccount
                        {
                            Sid = sidFromProfile,
                            NormalizedName = qualified
                        };
                    }
                    else
                    {
                        logger.Warn($"ResolveAndCheckAccount: name→SID(profile) also no match. Failed to resolve '{qualified}'.");
                    }
                }
            }

            // Reached only when the live resolver, the UPN cache, the SID-name cache and the
            // profile lookup all failed.
            if (account == null)
            {
                return new AccountResolveResult { Status = AccountResolveStatus.NotFound };
            }

            // Registration is decided purely by file presence. The encrypted credential file is
            // named after the SID (for example <sid>.cred.enc in the credential directory), and
            // its contents are not opened here.
            var credentialPath = Path.Combine(StandalonePathConst.CredentialDir, account.Sid + ".cred.enc");
            if (!File.Exists(credentialPath))
            {
                // NotRegistered still returns the SID and name, so the caller can offer enrollment
                // for that resolved account.
                logger.Info($"Account exists but FIDO credential is unregistered: sid={account.Sid}, name={account.NormalizedName}");
                return new AccountResolveResult
                {
                    Status = AccountResolveStatus.NotRegistered,
                    Sid = account.Sid,
                    AccountName = account.NormalizedName
                };
            }

            return new AccountResolveResult
            {
                Status = AccountResolveStatus.Success,
                Sid = account.Sid,
                AccountName = account.NormalizedName
            };
        }

        // UPN キャッシュ（AD.json）から UPN を SAM アカウント名に変換する。
        // 照合できなければ null。
        private static string TryConvertUpnToSamViaCache(string name)
        {
            // Returns null without touching the cache for blank input or any name lacking '@'.
            // This is what lets ResolveAndCheckAccount call it unconditionally with both name
            // forms.
            if (string.IsNullOrWhiteSpace(name) || name.IndexOf('@') < 0) return null;
            try
            {
                // The cache object may be null or may have no list. The null-conditional chain
                // below turns either case into a null result rather than an exception.
                var cache = Norterel.Standalone.Common.ActiveDirectory.AdUpnCacheUtils.Define;
                // Matching is case-insensitive on the trimmed input. List.Find returns the first
                // matching entry, so the earliest entry wins if the cache holds duplicates.
                var item = cache?.ConvertList?.Find(x =>
                    x.UserPrincipalName != null && x.UserPrincipalName.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
                var sam = item?.SamAccountName;
                // An entry whose SAM name is null or empty counts as no match.
                return string.IsNullOrEmpty(sam) ? null : sam;
            }
            catch (Exception ex)
            {
                // Any failure while reading or searching the cache is logged and treated as no
                // match, so resolution continues with the SID caches.
                logger.Warn($"UPN→SAM conversion via AdUpnCache failed: {name}", ex);
                return null;
            }
        }

        /// <summary>
        /// Reads the UV flag from raw authenticator data. Bytes 0–31 are the RP ID hash and byte 32
        /// is the flags byte, where bit 0x04 means the user was verified. Example: flags 0x05 (UP
        /// and UV) gives true, 0x01 (UP only) gives false. Null data, or data of 32 bytes or fewer,
        /// gives false.
        /// </summary>
        private static bool IsUserVerified(byte[] authenticatorData)
        {
            return authenticatorData != null && authenticatorData.Length > 32 && (authenticatorData[32] & 0x04) != 0;
        }

        /// <summary>
        /// Runs one FIDO logon: challenge from the service, assertion from the key, verification by
        /// the service, then password-cache decryption. The result carries the decrypted password
        /// (or null), identifiers for later cache registration, and flags. Every failure is written
        /// to the event log before it is thrown.
        /// </summary>
        public FidoAuthResult ExecuteAuthentication(string userId, string accountName, PinParameter pinParam, Action<string> onStatus, Action<Action> onCancelReady, IntPtr logonUiHwnd)
        {
            logger.Info($"ExecuteAuthentication starting. userId={userId}, IsRemoteAccess={RemoteAccessInfoUtils.IsRemoteAccess}");

            // RDP 接続時は WinWebAuthn（WEBAUTHN.DLL）経由でセキュリティキーを操作する。
            if (RemoteAccessInfoUtils.IsRemoteAccess)
            {
                // Remote sessions take a separate path entirely, and pinParam is not forwarded to
                // it.
                return ExecuteAuthenticationViaWinWebAuthn(userId, accountName, onStatus, onCancelReady, logonUiHwnd);
            }

            // The session ID only feeds event log entries; -1 means it could not be read.
            var sessionId = GetCurrentSessionId();

            // ---- 1) Get authentication parameters ----
            string[] allowedCredentialIds = null;
            // This local helper captures allowedCredentialIds by reference. Failure entries
            // written before the challenge arrives list no IDs, and entries written afterwards
            // list the IDs the service allowed.
            string[] BuildFailureExtras(string failedDeviceKey, string errorCodeDetail)
                => FidoFailureContext.BuildExtraLines(failedDeviceKey, userId, allowedCredentialIds, errorCodeDetail);

            logger.Debug("Calling RequestChallenge");
            StandaloneAuthParamResponse paramResponse;
            try
            {
                // Each service call opens its own client and closes it in finally, so no
                // connection outlives a single request, even when the call throws.
                var client = StandaloneServiceAccessHelper.CreateClient();
                try
                {
                    paramResponse = client.RequestChallenge(userId);
                }
                finally
                {
                    StandaloneServiceAccessHelper.CloseClient(client);
                }
                logger.Debug($"RequestChallenge completed. Success={paramResponse.Success}");
            }
            catch (Exception ex)
            {
                logger.Error("RequestChallenge failed", ex);
                // Any exception while reaching the service, connection refusal included, is
                // recorded as "service not running". It is surfaced with the generic connection
                // message, and the original exception is kept as InnerException.
                NorteRelEventLogger.WriteFidoAuthFailure(NorteRelEventLogger.Fido2EventCode.ResultAbnormalReturn, "service not running", accountName, sessionId, null, null, BuildFailureExtras(null, null), "local", userId);
                throw new InvalidOperationException(CpStrings.ServiceConnectionFailed, ex);
            }

            // A reachable service can still refuse the request. Its error text is inserted into
            // the thrown message.
            if (!paramResponse.Success)
            {
                logger.Warn($"RequestChallenge failure response: {paramResponse.ErrorMessage}");
                NorteRelEventLogger.WriteFidoAuthFailure(NorteRelEventLogger.Fido2EventCode.OtherError, "challenge request failed", accountName, sessionId, null, null, BuildFailureExtras(null, null), "local", userId);
                throw new InvalidOperationException(string.Format(CpStrings.ChallengeFetchFailed, paramResponse.ErrorMessage));
            }

            // The parameters carry RP ID, origin, challenge, UV requirement, allowed credential
            // IDs and timeout. They drive both the HID request and the device wait time.
            var authParams = StandaloneAuthParams.Deserialize(paramResponse.AuthParameterJson);
            // Assigned before the key is used, so every later failure entry lists the allowed IDs.
            allowedCredentialIds = authParams.AllowCredentialIds;
            logger.Info($"authParams: RpId={authParams.RpId}, Origin={authParams.Origin}, UV={authParams.UserVerificationRequirement}, " +
                        $"AllowCredentials={authParams.AllowCredentialIds?.Length ?? 0} items, Timeout={authParams.Timeout}ms");

            // ---- 2) FIDO デバイスで認証 ----
            var authParam = BuildAuthenticateParameter(authParams);
            logger.Debug($"AuthenticateParameter built. AllowCredentials={authParam.RequestOptions.AllowCredentials?.Length ?? 0} items");
            AuthenticateResponse authResponse;
            // The device manager is disposed when the using block ends, which is after the finally
            // below has withdrawn the cancel delegate.
            using (var deviceManager = new HidUsbDeviceManager<PublicKeyCredentialUserEntity>())
            {
                // Waits for a key to be plugged in instead of failing at once when none is
                // attached.
                deviceManager.WaitsIfNoDevice = true;
                // A non-positive timeout from the service falls back to 120000 ms. For example,
                // Timeout=30000 waits 30 seconds and Timeout=0 waits two minutes.
                deviceManager.DeviceTimeout = TimeSpan.FromMilliseconds(authParams.Timeout > 0 ? authParams.Timeout : 120000);
                // Library status events are translated into prompts. Statuses for which
                // StatusToMessage returns null are not forwarded, so the caller's last prompt
                // stays visible.
                deviceManager.StatusChanged += (s, e) =>
                {
                    logger.Debug($"StatusChanged: {e.Status}");
                    var message = StatusToMessage(e.Status);
                    if (message != null)
                    {
                        onStatus?.Invoke(message);
                    }
                };

                if (onCancelReady != null)
                {
                    // Hands the caller the device manager's Abort method so a cancel action can
                    // stop the pending wait. The finally block below withdraws it by passing null.
                    onCancelReady(deviceManager.Abort);
                }

                logger.Debug("deviceManager.Authenticate call starting");
                try
                {
                    // Blocks until the key answers, the timeout expires or Abort is called.
                    authResponse = deviceManager.Authenticate(authParam, pinParam);
                    logger.Info("deviceManager.Authenticate succeeded");
                }
                catch (Fido2AbortException)
                {
                    logger.Info("Authenticate: user canceled");
                    NorteRelEventLogger.WriteFidoAuthFailure(NorteRelEventLogger.Fido2EventCode.ErrorCanceled, "canceled", accountName, sessionId, null, null, BuildFailureExtras(null, null), "local", userId);
                    throw;
                }
                catch (Fido2CtapResultException ctapEx)
                {
                    // The CTAP status is logged by name and as two hex digits; for example a
                    // status value of 49 prints as (0x31).
                    logger.Warn($"CTAP error: {ctapEx.Result} (0x{(int)ctapEx.Result:X2})", ctapEx);
                    NorteRelEventLogger.WriteFidoAuthFailure(NorteRelEventLogger.Fido2EventCode.OtherError, $"CTAP error {ctapEx.Result}", accountName, sessionId, null, null, BuildFailureExtras(null, $"CTAP={ctapEx.Result} (0x{(int)ctapEx.Result:X2})"), "local", userId);
                    throw new InvalidOperationException(CpStrings.SecurityKeyOperationFailed, ctapEx);
                }
                catch (Fido2HidResultException hidEx)
                {
                    logger.Warn($"HID communication error: {hidEx.Result}", hidEx);
                    NorteRelEventLogger.WriteFidoAuthFailure(NorteRelEventLogger.Fido2EventCode.OtherError, $"HID communication error {hidEx.Result}", accountName, sessionId, null, null, BuildFailureExtras(null, $"HID={hidEx.Result}"), "local", userId);
                    throw new InvalidOperationException(CpStrings.SecurityKeyCommunicationFailed, hidEx);
                }
                catch (Fido2InvalidPinException pinEx)
                {
                    // PIN 間違いは PIN 再入力で回復するため、本文に技術情報を含めない
                    logger.Warn("wrong PIN", pinEx);
                    NorteRelEventLogger.WriteFidoAuthFailure(NorteRelEventLogger.Fido2EventCode.ErrorPin, "wrong PIN", accountName, sessionId, null, null, BuildFailureExtras(null, null), "local", userId);
                    throw new InvalidOperationException(CpStrings.WrongPin, pinEx);
                }
                catch (Fido2PinBlockedException pinEx)
                {
                    logger.Warn("PIN blocked", pinEx);
                    NorteRelEventLogger.WriteFidoAuthFailure(NorteRelEventLogger.Fido2EventCode.ErrorPin, "PIN blocked", accountName, sessionId, null, null, BuildFailureExtras(null, null), "local", userId);
                    throw new InvalidOperationException(CpStrings.PinBlockedResetKey, pinEx);
                }
                catch (Fido2PinAuthBlockedException pinEx)
                {
                    logger.Warn("PIN auth blocked", pinEx);
                    NorteRelEventLogger.WriteFidoAuthFailure(NorteRelEventLogger.Fido2EventCode.ErrorPin, "PIN auth blocked", accountName, sessionId, null, null, BuildFailureExtras(null, null), "local", userId);
                    throw new InvalidOperationException(CpStrings.PinAuthBlockedReinsert, pinEx);
                }
                catch (Fido2ShouldSetPinException pinEx)
                {
                    logger.Warn("PIN not set", pinEx);
                    // This is the only handler that passes a device key into the failure entry,
                    // taken from the exception itself.
                    NorteRelEventLogger.WriteFidoAuthFailure(NorteRelEventLogger.Fido2EventCode.OtherError, "PIN not set", accountName, sessionId, null, null, BuildFailureExtras(pinEx.DeviceKey, null), "local", userId);
                    throw new InvalidOperationException(CpStrings.PinNotSetUseTool, pinEx);
                }
                catch (Fido2TimeoutException toEx)
                {
                    logger.Warn("timeout", toEx);
                    NorteRelEventLogger.WriteFidoAuthFailure(NorteRelEventLogger.Fido2EventCode.ResultTimeout, "timeout", accountName, sessionId, null, null, BuildFailureExtras(null, null), "local", userId);
                    throw new InvalidOperationException(CpStrings.TimedOut, toEx);
                }
                catch (Fido2DeviceRemovedException removedEx)
                {
                    logger.Warn("device removed", removedEx);
                    NorteRelEventLogger.WriteFidoAuthFailure(NorteRelEventLogger.Fido2EventCode.OtherError, "device removed during authentication", accountName, sessionId, null, null, BuildFailureExtras(null, null), "local", userId);
                    throw new InvalidOperationException(CpStrings.KeyRemovedDuringAuth, removedEx);
                }
                catch (Fido2NotRegisteredException regEx)
                {
                    logger.Warn("credential unregistered", regEx);
                    NorteRelEventLogger.WriteFidoAuthFailure(NorteRelEventLogger.Fido2EventCode.ErrorUnregistered, "unregistered authenticator", accountName, sessionId, null, null, BuildFailureExtras(null, null), "local", userId);
                    throw new InvalidOperationException(CpStrings.KeyNotRegistered, regEx);
                }
                catch (Fido2NotSupportedException nsEx)
                {
                    logger.Warn("unsupported device", nsEx);
                    NorteRelEventLogger.WriteFidoAuthFailure(NorteRelEventLogger.Fido2EventCode.OtherError, "unsupported device", accountName, sessionId, null, null, BuildFailureExtras(null, null), "local", userId);
                    throw new InvalidOperationException(CpStrings.KeyNotSupported, nsEx);
                }
                catch (Fido2Exception fidoEx)
                {
                    // Any other library exception is logged with its type name and up to five
                    // inner exceptions before being wrapped.
                    logger.Error($"Fido2Exception: [{fidoEx.GetType().Name}] {fidoEx.Message}", fidoEx);
                    LogInnerExceptions(fidoEx);
                    NorteRelEventLogger.WriteFidoAuthFailure(NorteRelEventLogger.Fido2EventCode.OtherError, $"FIDO exception {fidoEx.GetType().Name}", accountName, sessionId, null, null, BuildFailureExtras(null, fidoEx.GetType().Name), "local", userId);
                    throw new InvalidOperationException(CpStrings.SecurityKeyOperationFailed, fidoEx);
                }
                catch (Exception unknownEx)
                {
                    logger.Error($"Unexpected exception: [{unknownEx.GetType().FullName}] {unknownEx.Message}", unknownEx);
                    LogInnerExceptions(unknownEx);
                    NorteRelEventLogger.WriteFidoAuthFailure(NorteRelEventLogger.Fido2EventCode.OtherError, $"exception {unknownEx.GetType().Name}", accountName, sessionId, null, null, BuildFailureExtras(null, unknownEx.GetType().Name), "local", userId);
                    throw new InvalidOperationException(CpStrings.SecurityKeyOperationFailed, unknownEx);
                }
                finally
                {
                    // Runs on success and on every failure, so the caller never keeps an abort
                    // delegate for a disposed device manager.
                    if (onCancelReady != null)
                    {
                        onCancelReady(null);
                    }
                }
            }

            // ---- 3) Verify assertion and get cached password ----
            // assertion の検証は service 側で実行する
            logger.Debug("Calling VerifyAssertion");
            // Carries everything the service needs to verify the signature: credential ID, the
            // client data bytes, the encoded authenticator data, the signature and the user
            // handle. A null credential or user in the response is passed through as a null field.
            var assertionData = new StandaloneAssertionData
            {
                CredentialId = authResponse.AssertionResponse.Credential?.Id,
                ClientDataJson = Encoding.UTF8.GetBytes(authResponse.ClientDataJson),
                AuthenticatorData = authResponse.AssertionResponse.AuthenticatorData.Encode(),
                Signature = authResponse.AssertionResponse.Signature,
                UserHandle = authResponse.AssertionResponse.User?.Id
            };
            // A null credential ID is logged as an empty string instead of throwing.
            logger.Debug($"CredentialId={WebSafeBase64Converter.Encode(assertionData.CredentialId ?? new byte[0])}");

            StandaloneVerifyResult result;
            try
            {
                var client = StandaloneServiceAccessHelper.CreateClient();
                try
                {
                    // The local path sends no remote client name; the WebAuthn path sends one in
                    // the same position.
                    result = client.VerifyAssertion(userId, assertionData, null);
                }
                finally
                {
                    StandaloneServiceAccessHelper.CloseClient(client);
                }
            }
            catch (Exception ex)
            {
                logger.Error("VerifyAssertion failed", ex);
                // From here on the device key is known, and it is included in failure entries.
                NorteRelEventLogger.WriteFidoAuthFailure(NorteRelEventLogger.Fido2EventCode.ResultAbnormalReturn, "assertion verification communication error", accountName, sessionId, null, authResponse.DeviceKey, BuildFailureExtras(null, null), "local", userId);
                throw new InvalidOperationException(CpStrings.AssertionVerifyFailed, ex);
            }

            if (!result.Success)
            {
                logger.Warn($"VerifyAssertion failure response: {result.ErrorMessage}");
                // Every rejection is logged with the unregistered-authenticator code, whatever the
                // reason. The service's reason only selects the message text shown to the user.
                NorteRelEventLogger.WriteFidoAuthFailure(NorteRelEventLogger.Fido2EventCode.ErrorUnregistered, "assertion verification rejected", accountName, sessionId, null, authResponse.DeviceKey, BuildFailureExtras(null, null), "local", userId);
                throw new InvalidOperationException(
                    string.Format(CpStrings.FidoAuthFailedDetail, LocalizeAssertionFailure(result.VerifyFailureReason)));
            }

            // ---- 4) Decrypt cached password ----
            string password = null;

            // hmac-secret を拡張の応答から受け取る（無ければ null）
            byte[] hmacSecret = null;
            // The hmac-secret output exists only if the key returned the extension. Otherwise
            // hmacSecret stays null and the type1 branch of the decryption is skipped.
            if (authResponse.ExtensionResponse != null && authResponse.ExtensionResponse.TryGetValue("hmac-secret", out object ext))
            {
                if (ext is HmacSecretAuthResponseModel hm)
                {
                    hmacSecret = hm.Secret1;
                }
            }
            // No remote client name is passed, so the type4 branch of TryDecryptCachedPassword
            // never runs on this path. A null password means no usable cache, not a failed logon.
            password = TryDecryptCachedPassword(result, assertionData.CredentialId, hmacSecret);

            logger.Info($"Authentication succeeded. hasPassword={password != null}, hmacSecretAvail={hmacSecret != null}, deviceKey={authResponse.DeviceKey}, isMaster={result.IsMasterKey}");

            // マスターキーはサービス応答のデバイス名（無ければ既定名）、それ以外は登録済みデバイス名を使う
            string authenticatorName;
            // Regular keys get their name from the credential store, and the lookup may return
            // null. Master keys use the service-supplied device name or the localized default.
            if (!result.IsMasterKey)
            {
                authenticatorName = ResolveAuthenticatorName(userId, assertionData.CredentialId);
            }
            else
            {
                authenticatorName = result.MasterDeviceName ?? CpStrings.MasterKey;
            }

            // 認証成功を EventLog へ記録
            if (result.IsMasterKey)
            {
                // Master-key logons are written with their own event type, separate from logons
                // with the user's own keys.
                NorteRelEventLogger.WriteMasterKeyAuthSuccess(accountName, sessionId, masterDeviceName: authenticatorName, deviceKey: authResponse.DeviceKey, fromClient: "local", sid: userId);
            }
            else
            {
                NorteRelEventLogger.WriteFidoAuthSuccess(accountName, sessionId, authenticatorName, authResponse.DeviceKey, "local", sid: userId);
            }

            // 認証成功をサービスに通知（キー取外し検知用）
            NotifyLoggedOnDevice(authResponse.DeviceKey, accountName, authenticatorName);

            // UserVerified is read from the flags byte of the authenticator data, not from the UV
            // level that was requested. HmacSecret, CredentialId, Aaguid and UserVerified match
            // the parameters of ExecuteRegistration and ExecuteRegistrationForMaster.
            return new FidoAuthResult
            {
                Password = password,
                AuthenticatorName = authenticatorName,
                DeviceKey = authResponse.DeviceKey,
                CredentialId = assertionData.CredentialId,
                HmacSecret = hmacSecret,
                Aaguid = result.CredentialAaguid,
                IsMasterKey = result.IsMasterKey,
                AllowMasterKeyPasswordCache = result.AllowMasterKeyPasswordCache,
                UserVerified = IsUserVerified(assertionData.AuthenticatorData)
            };
        }

        /// <summary>
        /// 認証応答からパスワードキャッシュを復号する。
        /// type1（hmac-secret）→ type3（AAGUID、旧エントリ）→ type4（リモート端末名）の順に試行し、
        /// いずれも該当しなければ null を返す。
        /// </summary>
        private static string TryDecryptCachedPassword(StandaloneVerifyResult result, byte[] credentialId, byte[] hmacSecret, string remoteClientName = null)
        {
            // A null verification result yields no password rather than an exception.
            if (result == null)
            {
                return null;
            }

            // type1: hmac-secret で復号
            if (hmacSecret != null && !string.IsNullOrEmpty(result.CryptedPasswordHmac))
            {
                // type1 needs both a secret returned by the key and a type1 cipher text from the
                // service. A decryption exception is logged and falls through to the next type
                // instead of failing the logon.
                try
                {
                    var pwdHmac = LogonPasswordManager.DecryptPassword(result.CryptedPasswordHmac, hmacSecret);
                    logger.Info($"Password cache decrypted via type1 (hmac-secret).");
                    return pwdHmac;
                }
                catch (Exception ex)
                {
                    logger.Warn($"Failed to decrypt password cache via HMAC-Secret path. Falling back to AAGUID path.", ex);
                }
            }

            // type3: AAGUID キーで復号（書き込みは停止しているため旧エントリのみ）
            if (result.CredentialAaguid != null && !string.IsNullOrEmpty(result.CryptedPasswordAaguid) && credentialId != null)
            {
                // type3 needs the AAGUID, the stored cipher text and the credential ID, and all
                // three are passed to the decryptor. A failure falls through to type4.
                try
                {
                    var pwdAaguid = LogonPasswordManager.DecryptWithAaguid(result.CryptedPasswordAaguid, credentialId, result.CredentialAaguid);
                    logger.Info($"Password cache decrypted via type3 (AAGUID) — legacy entry (type3 writes are disabled).");
                    return pwdAaguid;
                }
                catch (Exception ex)
                {
                    logger.Warn($"Failed to decrypt password cache via AAGUID path. Falling back to type4 path.", ex);
                }
            }

            // type4: リモート端末名キーで復号
            if (!string.IsNullOrEmpty(remoteClientName) && !string.IsNullOrEmpty(result.CryptedPasswordRemoteMachine) && credentialId != null)
            {
                // type4 runs only when the caller supplies a remote client name, which only the
                // WebAuthn logon path does. It also needs the stored cipher text and the
                // credential ID.
                try
                {
                    var pwdRemote = LogonPasswordManager.DecryptWithRemoteMachineName(result.CryptedPasswordRemoteMachine, credentialId, remoteClientName);
                    logger.Info($"Password cache decrypted via type4 (remote client name).");
                    return pwdRemote;
                }
                catch (Exception ex)
                {
                    logger.Warn($"Failed to decrypt password cache via remote client name path. Treating as no cache.", ex);
                }
            }

            // Reached when no type applied or every applicable attempt threw. Callers treat null
            // as no cached password.
            return null;
        }

        /// <summary>
        /// RDP 接続時の認証実行。WinWebAuthn（WEBAUTHN.DLL）の GetAssertion を
        /// CP プロセス内で直接呼び出す（RDP クライアント側で操作する）。
        /// </summary>
        private FidoAuthResult ExecuteAuthenticationViaWinWebAuthn(string userId, string accountName, Action<string> onStatus, Action<Action> onCancelReady, IntPtr logonUiHwnd)
        {
            // Remote-session logon through the Windows WebAuthn API. It follows the HID flow's
            // order, but it sends the remote client name with verification and writes it into
            // event entries.
            var sessionId = GetCurrentSessionId();
            // Used as the from-client value in event entries, and "remote" when the client name is
            // unavailable. The verification call and the decryption below use the raw
            // RemoteClientName, which may be null.
            var remoteClientName = RemoteAccessInfoUtils.RemoteClientName ?? "remote";

            string[] allowedCredentialIds = null;
            string[] BuildFailureExtras(string failedDeviceKey, string errorCodeDetail)
                => FidoFailureContext.BuildExtraLines(failedDeviceKey, userId, allowedCredentialIds, errorCodeDetail);

            // 認証ダイアログの親ウィンドウ（hwnd）が無ければ WinWebAuthn を呼べないため、明示的にエラーにする。
            if (logonUiHwnd == IntPtr.Zero)
            {
                // The WebAuthn call needs a parent window for its dialog. Without one the attempt
                // fails before the service is contacted, so no challenge is requested.
                logger.Error("WinWebAuthn path: hwnd is unavailable (Advise/OnCreatingWindow not obtained)");
                NorteRelEventLogger.WriteFidoAuthFailure(NorteRelEventLogger.Fido2EventCode.OtherError, "hwnd unavailable (RDP/WinWebAuthn)", accountName, sessionId, null, null, BuildFailureExtras(null, null), remoteClientName, userId);
                throw new InvalidOperationException(CpStrings.HwndUnavailableWebAuthn);
            }

            // The status is shown before the WebAuthn dialog opens, since no device status events
            // exist on this path.
            onStatus?.Invoke(CpStrings.OperateKeyOnClient);

            // 1) 認証パラメータ取得
            StandaloneAuthParamResponse paramResponse;
            try
            {
                var client = StandaloneServiceAccessHelper.CreateClient();
                try
                {
                    paramResponse = client.RequestChallenge(userId);
                }
                finally
                {
                    StandaloneServiceAccessHelper.CloseClient(client);
                }
            }
            catch (Exception ex)
            {
                logger.Error("RequestChallenge failed", ex);
                NorteRelEventLogger.WriteFidoAuthFailure(NorteRelEventLogger.Fido2EventCode.ResultAbnormalReturn, "service not running", accountName, sessionId, null, null, BuildFailureExtras(null, null), remoteClientName, userId);
                throw new InvalidOperationException(CpStrings.ServiceConnectionFailed, ex);
            }

            if (!paramResponse.Success)
            {
                NorteRelEventLogger.WriteFidoAuthFailure(NorteRelEventLogger.Fido2EventCode.OtherError, "challenge request failed", accountName, sessionId, null, null, BuildFailureExtras(null, null), remoteClientName, userId);
                throw new InvalidOperationException(string.Format(CpStrings.ChallengeFetchFailed, paramResponse.ErrorMessage));
            }

            var authParams = StandaloneAuthParams.Deserialize(paramResponse.AuthParameterJson);
            allowedCredentialIds = authParams.AllowCredentialIds;

            // サーバー発行 challenge で clientData を構築する
            var clientDataJson = authParams.BuildClientDataJson();

            WinWebAuthnAssertion assertion;
            try
            {
                // The clientDataJson string is given to the API with SHA-256 as its hash
                // algorithm. Later, the same string's UTF-8 bytes are sent to the service, so the
                // bytes verified are the bytes that were hashed.
                var clientData = new WinWebAuthnClientData
                {
                    ClientDataJSON = clientDataJson,
                    HashAlgId = WinWebAuthnHashAlgorithm.Sha256
                };

                // サーバー発行 AllowCredentials（base64url 文字列）を WinWebAuthnCredential に写像
                var allowCreds = (authParams.AllowCredentialIds ?? new string[0])
                    .Where(id => !string.IsNullOrEmpty(id))
                    .Select(id => new WinWebAuthnCredential
                    {
                        CredentialType = WinWebAuthnPublicKeyCredentialType.PublicKey,
                        Id = WebSafeBase64Converter.Decode(id)
                    })
                    .ToArray();

                // This mapping differs from BuildAuthenticateParameter. Here a null or unknown
                // value becomes Preferred, while on the HID path it becomes Required. For example,
                // "Required" in any letter case maps to Required, and null maps to Preferred.
                WinWebAuthnUserVerificationRequirement uv;
                switch (authParams.UserVerificationRequirement?.ToLower())
                {
                    case "preferred":
                        uv = WinWebAuthnUserVerificationRequirement.Preferred;
                        break;
                    case "discouraged":
                        uv = WinWebAuthnUserVerificationRequirement.Discouraged;
                        break;
                    case "required":
                        uv = WinWebAuthnUserVerificationRequirement.Required;
                        break;
                    default:
                        uv = WinWebAuthnUserVerificationRequirement.Preferred;
                        break;
                }

                // The allow list has null or empty IDs dropped and the rest base64url-decoded.
                // Cross-platform attachment restricts the request to roaming keys. The timeout
                // follows the usual rule, with non-positive becoming 120000 ms, and is cast to
                // uint.
                var options = new WinWebAuthnGetAssertionOptions
                {
                    TimeoutMilliseconds = (uint)(authParams.Timeout > 0 ? authParams.Timeout : 120000),
                    CredentialList = allowCreds,
                    AuthenticatorAttachment = WinWebAuthnAuthenticatorAttachment.CrossPlatform,
                    UserVerificationRequirement = uv,
                    Extensions = new WinWebAuthnExtension[] { },
                    // hmac-secret は SCA/HID パスと同じ固定 salt を要求する
                    HmacSecretSaltValues = new WinWebAuthnHmacSecretSaltValues
                    {
                        GlobalHmacSalt = new WinWebAuthnHmacSecretSalt { First = HmacSecretSalt }
                    }
                };

                // Modal call owned by the logon UI window. It returns the assertion or throws,
                // including the two cancel exceptions handled below.
                assertion = WinWebAuthn.AuthenticatorGetAssertion(logonUiHwnd, authParams.RpId, clientData, options, false);
            }
            catch (WinWebAuthnUserCancelledException)
            {
                // Both cancel variants are converted to Fido2AbortException, so callers handle
                // cancellation the same way on the HID path and the WebAuthn path.
                NorteRelEventLogger.WriteFidoAuthFailure(NorteRelEventLogger.Fido2EventCode.ErrorCanceled, "canceled (WinWebAuthn)", accountName, sessionId, null, null, BuildFailureExtras(null, null), remoteClientName, userId);
                throw new Fido2AbortException();
            }
            catch (WinWebAuthnCancelCalledException)
            {
                NorteRelEventLogger.WriteFidoAuthFailure(NorteRelEventLogger.Fido2EventCode.ErrorCanceled, "canceled (WinWebAuthn)", accountName, sessionId, null, null, BuildFailureExtras(null, null), remoteClientName, userId);
                throw new Fido2AbortException();
            }
            catch (Exception ex)
            {
                // Any other API failure becomes a generic WebAuthn error, with the exception type
                // name written into the event entry.
                logger.Error("WinWebAuthn GetAssertion failed", ex);
                NorteRelEventLogger.WriteFidoAuthFailure(NorteRelEventLogger.Fido2EventCode.OtherError, $"WinWebAuthn exception {ex.GetType().Name}", accountName, sessionId, null, null, BuildFailureExtras(null, ex.GetType().Name), remoteClientName, userId);
                throw new InvalidOperationException(CpStrings.WebAuthnFailed, ex);
            }

            // 2) Verify assertion and get password cache
            var assertionData = new StandaloneAssertionData
            {
                CredentialId = assertion.Credential?.Id,
                ClientDataJson = Encoding.UTF8.GetBytes(clientDataJson),
                AuthenticatorData = assertion.AuthenticatorData,
                Signature = assertion.Signature,
                UserHandle = assertion.UserId
            };

            StandaloneVerifyResult result;
            try
            {
                var client = StandaloneServiceAccessHelper.CreateClient();
                try
                {
                    // Unlike the local path, the remote client name is sent with the assertion.
                    // The raw value is used, so it can be null even when event entries say
                    // "remote".
                    result = client.VerifyAssertion(userId, assertionData, RemoteAccessInfoUtils.RemoteClientName);
                }
                finally
                {
                    StandaloneServiceAccessHelper.CloseClient(client);
                }
            }
            catch (Exception ex)
            {
                logger.Error("VerifyAssertion failed", ex);
                NorteRelEventLogger.WriteFidoAuthFailure(NorteRelEventLogger.Fido2EventCode.ResultAbnormalReturn, "assertion verification communication error", accountName, sessionId, null, null, BuildFailureExtras(null, null), remoteClientName, userId);
                throw new InvalidOperationException(CpStrings.AssertionVerifyFailed, ex);
            }

            if (!result.Success)
            {
                // Same rejection handling as the local path, but with no device key, because none
                // exists here.
                NorteRelEventLogger.WriteFidoAuthFailure(NorteRelEventLogger.Fido2EventCode.ErrorUnregistered, "assertion verification rejected", accountName, sessionId, null, null, BuildFailureExtras(null, null), remoteClientName, userId);
                throw new InvalidOperationException(
                    string.Format(CpStrings.FidoAuthFailedDetail, LocalizeAssertionFailure(result.VerifyFailureReason)));
            }

            // On this path, name resolution and success logging come before password decryption;
            // the local path decrypts first. Both paths build the same result shape.
            string authenticatorName;
            if (!result.IsMasterKey)
            {
                authenticatorName = ResolveAuthenticatorName(userId, assertionData.CredentialId);
            }
            else
            {
                authenticatorName = result.MasterDeviceName ?? CpStrings.MasterKey;
            }

            if (result.IsMasterKey)
            {
                // No device key is available on this path, and NotifyLoggedOnDevice is not called.
                // The service therefore receives no key-removal registration for remote logons.
                NorteRelEventLogger.WriteMasterKeyAuthSuccess(accountName, sessionId, masterDeviceName: authenticatorName, deviceKey: null, fromClient: remoteClientName, sid: userId);
            }
            else
            {
                NorteRelEventLogger.WriteFidoAuthSuccess(accountName, sessionId, authenticatorName, deviceKey: null, fromClient: remoteClientName, sid: userId);
            }

            // 認証応答から hmac-secret 拡張値を取得する
            byte[] hmacSecret = assertion.HmacSecret?.First;

            // Passing the remote client name enables the type4 branch. type1 is still tried first
            // when the key returned a secret.
            var password = TryDecryptCachedPassword(result, assertionData.CredentialId, hmacSecret, RemoteAccessInfoUtils.RemoteClientName);

            logger.Info($"WinWebAuthn authentication succeeded. hasPassword={password != null}, hmacSecretAvail={hmacSecret != null}, isMaster={result.IsMasterKey}");

            return new FidoAuthResult
            {
                Password = password,
                AuthenticatorName = authenticatorName,
                // RDP/WinWebAuthn パスでは deviceKey を使わない
                DeviceKey = null,
                CredentialId = assertionData.CredentialId,
                HmacSecret = hmacSecret,
                Aaguid = result.CredentialAaguid,
                IsMasterKey = result.IsMasterKey,
                AllowMasterKeyPasswordCache = result.AllowMasterKeyPasswordCache,
                UserVerified = IsUserVerified(assertionData.AuthenticatorData)
            };
        }

        /// <summary>
        /// credentialId に対応する登録済みデバイス名を取得する（取得できなければ null）。
        /// </summary>
        private static string ResolveAuthenticatorName(string userSid, byte[] credentialId)
        {
            // Null or empty IDs return null without opening the store.
            if (credentialId == null || credentialId.Length == 0)
            {
                return null;
            }

            try
            {
                // Looks the device up in the file-based credential store for this user. The user
                // entity's ID is the UTF-8 bytes of the SID string, and credential IDs are
                // compared as base64url strings.
                var fileStore = new CredentialFileStore(StandalonePathConst.CredentialDir);
                var userEntity = new PublicKeyCredentialUserEntity { Id = Encoding.UTF8.GetBytes(userSid) };
                var credIdStr = WebSafeBase64Converter.Encode(credentialId);
                // The first matching device wins; no match gives null.
                var device = fileStore.GetDevices(userEntity).FirstOrDefault(d => d.CredentialId == credIdStr);
                return device?.DeviceName;
            }
            catch (Exception ex)
            {
                // Store failures are logged and yield null, so a missing name never aborts a logon
                // or registration.
                logger.Warn("Failed to get authenticator name", ex);
                return null;
            }
        }

        /// <summary>現在のセッションIDを取得（不明時は -1）</summary>
        private static int GetCurrentSessionId()
        {
            try
            {
                // Any exception while reading the process session yields -1, which event entries
                // then show.
                return Process.GetCurrentProcess().SessionId;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>認証成功をサービスに通知する。
        /// キーの取り外しを検知するためサービス側に登録させる目的。</summary>
        private static void NotifyLoggedOnDevice(string deviceKey, string accountName, string authenticatorName)
        {
            // Without a device key there is nothing to register for removal monitoring. This is
            // always the case for results from the WebAuthn paths.
            if (string.IsNullOrEmpty(deviceKey))
            {
                logger.Debug("DeviceKey is empty, skipping NotifyLoggedOnDevice");
                return;
            }

            try
            {
                var client = StandaloneServiceAccessHelper.CreateClient();
                try
                {
                    client.NotifyLoggedOnDevice(deviceKey, accountName, authenticatorName);
                }
                finally
                {
                    StandaloneServiceAccessHelper.CloseClient(client);
                }
                logger.Debug($"NotifyLoggedOnDevice completed. DeviceKey={deviceKey}");
            }
            catch (Exception ex)
            {
                // A failure here does not fail the logon; the service simply has no record of the
                // key for removal monitoring.
                logger.Warn("NotifyLoggedOnDevice failed (removal monitoring will not work)", ex);
            }
        }

        /// <summary>
        /// リカバリコードの検証のみを行い、照合できたリカバリコードの Id を返す。
        /// </summary>
        public string VerifyRecoveryCodeOnly(string userId, string code)
        {
            // Source label sent with the verification: the remote client name (or "remote") for
            // remote sessions, otherwise "local".
            var remoteClientName = RemoteAccessInfoUtils.IsRemoteAccess ? (RemoteAccessInfoUtils.RemoteClientName ?? "remote") : "local";

            StandaloneVerifyResult result;
            try
            {
                var client = StandaloneServiceAccessHelper.CreateClient();
                try
                {
                    // The service does the matching. This method only forwards the code and maps
                    // the outcome.
                    result = client.VerifyRecoveryCode(code, remoteClientName, userId);
                }
                finally
                {
                    StandaloneServiceAccessHelper.CloseClient(client);
                }
            }
            catch (Exception ex)
            {
                logger.Error("VerifyRecoveryCode communication failed", ex);
                // Connection failures throw with the generic service message. A refused code
                // throws below with a status-specific message.
                throw new InvalidOperationException(CpStrings.ServiceConnectionFailed, ex);
            }

            if (!result.Success)
            {
                logger.Warn($"Recovery code verification failed: status={result.RecoveryCodeStatus}, detail={result.ErrorMessage}");
                throw new InvalidOperationException(LocalizeRecoveryFailure(result.RecoveryCodeStatus));
            }

            logger.Info($"Recovery code verification succeeded. userId={userId}, codeId={result.MatchedRecoveryCodeId}");
            // Returns the matched code's ID, which ConfirmRecoveryCodeUsed later takes to mark
            // that code consumed.
            return result.MatchedRecoveryCodeId;
        }

        private static string LocalizeRecoveryFailure(RecoveryCodeVerifyStatus? status)
        {
            // A null status, or any status not listed, gives the general recovery-logon failure
            // message.
            switch (status)
            {
                case RecoveryCodeVerifyStatus.NotIssued:
                    return CpStrings.RecoveryCodeNotIssued;
                case RecoveryCodeVerifyStatus.AlreadyUsed:
                    return CpStrings.RecoveryCodeAlreadyUsed;
                case RecoveryCodeVerifyStatus.NotMatched:
                    return CpStrings.RecoveryCodeNotMatched;
                default:
                    return CpStrings.RecoveryLogonFailed;
            }
        }

        private static string LocalizeAssertionFailure(AssertionVerifyFailureReason? reason)
        {
            // A null reason, or any reason not listed, maps to the unexpected-error text.
            switch (reason)
            {
                case AssertionVerifyFailureReason.ChallengeNotFound:
                    return CpStrings.AssertionErrChallengeNotFound;
                case AssertionVerifyFailureReason.ChallengeMismatch:
                    return CpStrings.AssertionErrChallengeMismatch;
                case AssertionVerifyFailureReason.RpIdHashMismatch:
                    return CpStrings.AssertionErrRpIdHashMismatch;
                case AssertionVerifyFailureReason.UserPresenceMissing:
                    return CpStrings.AssertionErrUserPresenceMissing;
                case AssertionVerifyFailureReason.UserVerificationMissing:
                    return CpStrings.AssertionErrUserVerificationMissing;
                case AssertionVerifyFailureReason.CredentialNotFound:
                    return CpStrings.AssertionErrCredentialNotFound;
                case AssertionVerifyFailureReason.SignatureInvalid:
                    return CpStrings.AssertionErrSignatureInvalid;
                default:
                    return CpStrings.AssertionErrUnexpected;
            }
        }

        /// <summary>
        /// ログオン成功後、使用したリカバリコードを消費済みとしてサービスに通知する。
        /// </summary>
        public bool ConfirmRecoveryCodeUsed(string userId, string codeId)
        {
            // An empty ID returns false without contacting the service.
            if (string.IsNullOrEmpty(codeId))
            {
                return false;
            }

            var remoteClientName = RemoteAccessInfoUtils.IsRemoteAccess ? (RemoteAccessInfoUtils.RemoteClientName ?? "remote") : "local";
            try
            {
                var client = StandaloneServiceAccessHelper.CreateClient();
                try
                {
                    // Returns the service's answer. Communication errors are logged and become
                    // false, so callers cannot tell a refusal from a failure to connect.
                    return client.ConfirmRecoveryCodeUsed(codeId, remoteClientName, userId);
                }
                finally
                {
                    StandaloneServiceAccessHelper.CloseClient(client);
                }
            }
            catch (Exception ex)
            {
                logger.Error("ConfirmRecoveryCodeUsed communication failed", ex);
                return false;
            }
        }

        #region Password cache registration

        /// <summary>
        /// ユーザーのパスワードキャッシュを登録する。
        /// hmac-secret があれば type1、無い場合は RDP かつ UV 済みのときのみ type4（リモート端末名）で保存する。
        /// </summary>
        public bool ExecuteRegistration(string userId, string password, byte[] credentialId, byte[] hmacSecret, byte[] aaguid, bool userVerified)
        {
            // Without a credential ID nothing is stored, and false tells the caller no cache
            // exists.
            if (credentialId == null || credentialId.Length == 0)
            {
                logger.Warn("ExecuteRegistration: no credentialId, not saving password cache.");
                return false;
            }

            // Without a secret from the key, the only alternative is type4. It is allowed only
            // when the key verified the user, the session is remote and a client name is
            // available.
            if (hmacSecret == null)
            {
                var remote = RemoteAccessInfoUtils.RemoteClientName;
                if (userVerified && RemoteAccessInfoUtils.IsRemoteAccess && !string.IsNullOrEmpty(remote))
                {
                    try
                    {
                        // The type4 entry is written under the credential ID, user, password and
                        // current remote client name.
                        LogonPasswordManager.RegisterWithRemoteClientName(credentialId, userId, password, remote);
                        logger.Info("ExecuteRegistration: no hmac-secret over RDP (UV key); cached password via type4 (remote client name) fallback.");
                        return true;
                    }
                    catch (Exception ex)
                    {
                        logger.Error($"ExecuteRegistration: type4 (remote client name) fallback failed. userId={userId}", ex);
                        return false;
                    }
                }
                // In every other case without a secret, nothing is stored and false is returned.
                // type3 entries are never written by this method.
                logger.Info($"ExecuteRegistration: no hmac-secret and no type4 fallback (userVerified={userVerified}, isRemote={RemoteAccessInfoUtils.IsRemoteAccess}); not caching password (U2F/non-UV keys never cache).");
                return false;
            }

            try
            {
                // The type1 entry is written from the credential ID, user, password and the
                // hmac-secret output.
                LogonPasswordManager.Register(credentialId, userId, password, hmacSecret);
                return true;
            }
            catch (Exception ex)
            {
                // Failures are logged and reported as false rather than thrown, so the logon can
                // proceed without a cache.
                logger.Error($"ExecuteRegistration failed. userId={userId}", ex);
                return false;
            }
        }

        /// <summary>
        /// 指定ユーザーのパスワードキャッシュを削除し、削除件数を返す。
        /// </summary>
        public int InvalidatePasswordCache(string userId)
        {
            // An empty user ID removes nothing and returns 0.
            if (string.IsNullOrEmpty(userId))
            {
                return 0;
            }

            try
            {
                // Returns the number of entries removed for this SID. Failures are logged and
                // reported as 0, which is indistinguishable from having had no entries.
                return LogonPasswordManager.RemoveLogonInfoBySid(userId);
            }
            catch (Exception ex)
            {
                logger.Error($"InvalidatePasswordCache failed. userId={userId}", ex);
                return 0;
            }
        }

        /// <summary>
        /// マスターキーで認証した対象ユーザーのパスワードキャッシュを登録する。
        /// </summary>
        public bool ExecuteRegistrationForMaster(
            string targetSid,
            string password,
            byte[] credentialId,
            byte[] hmacSecret, byte[] aaguid, bool userVerified)
        {
            // Same decision tree as ExecuteRegistration, but the entry is written for the target
            // user through the master-key registration methods.
            if (credentialId == null || credentialId.Length == 0)
            {
                logger.Warn("ExecuteRegistrationForMaster: no credentialId, not saving cache.");
                return false;
            }

            if (hmacSecret == null)
            {
                // hmac-secret が無い場合は RDP かつ UV 済みのときのみリモート端末名キー（type4）へフォールバックする
                var remote = RemoteAccessInfoUtils.RemoteClientName;
                if (userVerified && RemoteAccessInfoUtils.IsRemoteAccess && !string.IsNullOrEmpty(remote))
                {
                    try
                    {
                        LogonPasswordManager.RegisterMasterWithRemoteClientName(credentialId, targetSid, password, remote);
                        logger.Info("ExecuteRegistrationForMaster: no hmac-secret over RDP (UV key); cached password via type4 (remote client name) fallback.");
                        return true;
                    }
                    catch (Exception ex)
                    {
                        logger.Error($"ExecuteRegistrationForMaster: type4 (remote client name) fallback failed. targetSid={targetSid}", ex);
                        return false;
                    }
                }
                logger.Info($"ExecuteRegistrationForMaster: no hmac-secret and no type4 fallback (userVerified={userVerified}, isRemote={RemoteAccessInfoUtils.IsRemoteAccess}); not caching.");
                return false;
            }

            try
            {
                // The type1 master entry is written from the master key's credential ID, the
                // target SID, the password and the hmac-secret output.
                LogonPasswordManager.RegisterMaster(credentialId, targetSid, password, hmacSecret);
                return true;
            }
            catch (Exception ex)
            {
                logger.Error($"ExecuteRegistrationForMaster failed. targetSid={targetSid}", ex);
                return false;
            }
        }

        #endregion

        #region FIDO Register / RegisterParameter

        /// <summary>
        /// FIDO2 資格情報の登録を実行する。RDP 接続時は WinWebAuthn 経由で登録する。
        /// </summary>
        public FidoRegisterResult ExecuteFidoRegistration(string userId, string accountName, PinParameter pinParam, IPinSettingParameterProvider pinSettingProvider, Action<string> onStatus, Action<Action> onCancelReady, IntPtr logonUiHwnd)
        {
            logger.Info($"ExecuteFidoRegistration starting. userId={userId}, IsRemoteAccess={RemoteAccessInfoUtils.IsRemoteAccess}");

            // Remote sessions register through the WebAuthn API. pinParam and pinSettingProvider
            // are not forwarded, so setting a PIN on the key is only offered on the local path.
            if (RemoteAccessInfoUtils.IsRemoteAccess)
            {
                return ExecuteFidoRegistrationViaWinWebAuthn(userId, accountName, onStatus, onCancelReady, logonUiHwnd);
            }

            var sessionId = GetCurrentSessionId();
            // Remote sessions were routed away above, so this evaluates to "local" here. It tags
            // every registration event entry below.
            var remoteClientName = RemoteAccessInfoUtils.IsRemoteAccess ? (RemoteAccessInfoUtils.RemoteClientName ?? "remote") : "local";

            // ---- 1) Get registration parameters ----
            StandaloneRegisterParamResponse paramResponse;
            try
            {
                var client = StandaloneServiceAccessHelper.CreateClient();
                try
                {
                    // StartRegister returns the creation parameters, including the challenge, user
                    // entity and the credential IDs to exclude.
                    paramResponse = client.StartRegister(userId);
                }
                finally
                {
                    StandaloneServiceAccessHelper.CloseClient(client);
                }
            }
            catch (Exception ex)
            {
                logger.Error("StartRegister failed", ex);
                NorteRelEventLogger.WriteCpFidoRegistrationFailure(accountName, sessionId, "service not running", fromClient: remoteClientName, sid: userId);
                throw new InvalidOperationException(CpStrings.ServiceConnectionFailed, ex);
            }

            if (!paramResponse.Success)
            {
                logger.Warn($"StartRegister failure response: {paramResponse.ErrorMessage}");
                NorteRelEventLogger.WriteCpFidoRegistrationFailure(accountName, sessionId, paramResponse.ErrorMessage, fromClient: remoteClientName, sid: userId);
                throw new InvalidOperationException(string.Format(CpStrings.RegistrationStartFailed, paramResponse.ErrorMessage));
            }

            var regParams = StandaloneRegisterParams.Deserialize(paramResponse.RegisterParameterJson);

            // ---- 2) FIDO デバイスで登録 ----
            RegisterResponse registerResponse;
            using (var deviceManager = new HidUsbDeviceManager<PublicKeyCredentialUserEntity>())
            {
                deviceManager.WaitsIfNoDevice = true;
                deviceManager.DeviceTimeout = TimeSpan.FromMilliseconds(regParams.Timeout > 0 ? regParams.Timeout : 120000);
                deviceManager.StatusChanged += (s, e) =>
                {
                    var message = StatusToMessage(e.Status);
                    if (message != null)
                    {
                        onStatus?.Invoke(message);
                    }
                };

                if (onCancelReady != null)
                {
                    onCancelReady(deviceManager.Abort);
                }

                // The service's UV requirement is overwritten with "preferred" before the request
                // is built. BuildRegisterParameter therefore maps it to Preferred and still
                // requests hmac-secret, because only "discouraged" drops the extension.
                regParams.UserVerificationRequirement = "preferred";
                var regParam = BuildRegisterParameter(regParams);
                try
                {
                    // Blocks until the key answers. A key without a PIN is given one through the
                    // provider and registration is retried, with at most three PIN settings.
                    registerResponse = RegisterWithPinSetup(deviceManager, regParam, pinParam, pinSettingProvider, onStatus);
                    logger.Info("deviceManager.Register succeeded");
                }
                catch (Fido2AbortException)
                {
                    // Cancellation is rethrown unchanged, as on the logon path.
                    NorteRelEventLogger.WriteCpFidoRegistrationFailure(accountName, sessionId, "canceled", fromClient: remoteClientName, sid: userId);
                    throw;
                }
                catch (Fido2InvalidPinException pinEx)
                {
                    NorteRelEventLogger.WriteCpFidoRegistrationFailure(accountName, sessionId, "wrong PIN", fromClient: remoteClientName, sid: userId);
                    throw new InvalidOperationException(CpStrings.WrongPin, pinEx);
                }
                catch (Fido2PinBlockedException pinEx)
                {
                    NorteRelEventLogger.WriteCpFidoRegistrationFailure(accountName, sessionId, "PIN blocked", fromClient: remoteClientName, sid: userId);
                    throw new InvalidOperationException(CpStrings.PinBlockedResetKey, pinEx);
                }
                catch (Fido2ShouldSetPinException pinEx)
                {
                    NorteRelEventLogger.WriteCpFidoRegistrationFailure(accountName, sessionId, "PIN not set", fromClient: remoteClientName, sid: userId);
                    throw new InvalidOperationException(CpStrings.PinNotSetUseTool, pinEx);
                }
                catch (Fido2TimeoutException toEx)
                {
                    NorteRelEventLogger.WriteCpFidoRegistrationFailure(accountName, sessionId, "timeout", fromClient: remoteClientName, sid: userId);
                    throw new InvalidOperationException(CpStrings.TimedOut, toEx);
                }
                catch (Exception ex)
                {
                    // Catch-all for everything not handled above, including the
                    // InvalidOperationException that RegisterWithPinSetup throws when setting a
                    // PIN fails.
                    logger.Error("Register exception", ex);
                    NorteRelEventLogger.WriteCpFidoRegistrationFailure(accountName, sessionId, ex.GetType().Name, fromClient: remoteClientName, sid: userId);
                    throw new InvalidOperationException(CpStrings.FidoRegistrationFailed, ex);
                }
                finally
                {
                    // Withdraws the abort delegate on every outcome.
                    if (onCancelReady != null)
                    {
                        onCancelReady(null);
                    }
                }
            }

            // ---- 3) FinishRegister ----
            // attestation を CBOR バイト列と clientDataJson で送る（署名検証は service 側）。
            var credentialId = registerResponse.AttestationObject?.AuthenticatorData?.AttestationData?.CredentialId;
            // credentialId is null when the attestation lacks attested credential data. It is sent
            // as is, and the service's answer decides.
            var attestationData = new StandaloneAttestationData
            {
                CredentialId = credentialId,
                ClientDataJson = Encoding.UTF8.GetBytes(registerResponse.ClientDataJson),
                AttestationObject = registerResponse.AttestationObject.ToCbor().EncodeToBytes()
            };

            bool finished;
            try
            {
                var client = StandaloneServiceAccessHelper.CreateClient();
                try
                {
                    // false means the service rejected the attestation. The key has already
                    // created the credential at this point.
                    finished = client.FinishRegister(userId, attestationData);
                }
                finally
                {
                    StandaloneServiceAccessHelper.CloseClient(client);
                }
            }
            catch (Exception ex)
            {
                logger.Error("FinishRegister failed", ex);
                NorteRelEventLogger.WriteCpFidoRegistrationFailure(accountName, sessionId, "service not running", fromClient: remoteClientName, sid: userId);
                throw new InvalidOperationException(CpStrings.RegistrationCommFailed, ex);
            }

            if (!finished)
            {
                NorteRelEventLogger.WriteCpFidoRegistrationFailure(accountName, sessionId, "FinishRegister rejected", fromClient: remoteClientName, sid: userId);
                throw new InvalidOperationException(CpStrings.RegistrationCompleteFailed);
            }

            // Read only after FinishRegister succeeded. The result is null when the store has no
            // device record for the new credential.
            var authenticatorName = ResolveAuthenticatorName(userId, credentialId);
            NorteRelEventLogger.WriteCpFidoRegistrationSuccess(accountName, sessionId, authenticatorName, registerResponse.DeviceKey, fromClient: remoteClientName, sid: userId);

            var authenticatorData = registerResponse.AttestationObject?.AuthenticatorData;
            var attestedCredential = authenticatorData?.AttestationData;
            // Type1 eligibility follows the UV flag in the authenticator data, not whether the key
            // acknowledged the hmac-secret extension.
            var hmacSecretEligible = authenticatorData != null && authenticatorData.UserIsVerified;

            return new FidoRegisterResult
            {
                AuthenticatorName = authenticatorName,
                DeviceKey = registerResponse.DeviceKey,
                CredentialId = credentialId,
                Aaguid = attestedCredential?.Aaguid,
                HmacSecretEligible = hmacSecretEligible
            };
        }

        /// <summary>
        /// RDP 接続時の登録実行。WinWebAuthn の MakeCredential を CP プロセス内で直接呼び出す。
        /// </summary>
        private FidoRegisterResult ExecuteFidoRegistrationViaWinWebAuthn(string userId, string accountName, Action<string> onStatus, Action<Action> onCancelReady, IntPtr logonUiHwnd)
        {
            var sessionId = GetCurrentSessionId();
            var remoteClientName = RemoteAccessInfoUtils.RemoteClientName ?? "remote";

            // Same parent-window precondition as the WebAuthn logon path, checked before the
            // service is contacted.
            if (logonUiHwnd == IntPtr.Zero)
            {
                logger.Error("WinWebAuthn registration: hwnd is unavailable (Advise/OnCreatingWindow not obtained)");
                NorteRelEventLogger.WriteCpFidoRegistrationFailure(accountName, sessionId, "hwnd unavailable (RDP/WinWebAuthn)", fromClient: remoteClientName, sid: userId);
                throw new InvalidOperationException(CpStrings.HwndUnavailableWebAuthn);
            }

            onStatus?.Invoke(CpStrings.OperateKeyOnClient);

            StandaloneRegisterParamResponse paramResponse;
            try
            {
                var client = StandaloneServiceAccessHelper.CreateClient();
                try
                {
                    paramResponse = client.StartRegister(userId);
                }
                finally
                {
                    StandaloneServiceAccessHelper.CloseClient(client);
                }
            }
            catch (Exception ex)
            {
                logger.Error("StartRegister failed", ex);
                NorteRelEventLogger.WriteCpFidoRegistrationFailure(accountName, sessionId, "service not running", fromClient: remoteClientName, sid: userId);
                throw new InvalidOperationException(CpStrings.ServiceConnectionFailed, ex);
            }

            if (!paramResponse.Success)
            {
                logger.Warn($"StartRegister failure response: {paramResponse.ErrorMessage}");
                NorteRelEventLogger.WriteCpFidoRegistrationFailure(accountName, sessionId, paramResponse.ErrorMessage, fromClient: remoteClientName, sid: userId);
                throw new InvalidOperationException(string.Format(CpStrings.RegistrationStartFailed, paramResponse.ErrorMessage));
            }

            var regParams = StandaloneRegisterParams.Deserialize(paramResponse.RegisterParameterJson);
            // This exact string is passed to the API for hashing and later sent to the service as
            // UTF-8 bytes.
            var clientDataJson = regParams.BuildClientDataJson();

            WinWebAuthnCredentialAttestation attestation;
            try
            {
                // RP and user mirror BuildRegisterParameter. The user ID arrives base64url-encoded
                // and is decoded to raw bytes.
                var rp = new WinWebAuthnRpEntityInfo { Id = regParams.RpId, Name = regParams.RpName };
                var user = new WinWebAuthnUserEntityInfo
                {
                    Id = WebSafeBase64Converter.Decode(regParams.UserId),
                    Name = regParams.UserName,
                    DisplayName = regParams.UserDisplayName
                };
                // ES256 is the only algorithm offered, the same as on the HID path.
                var credentialParameters = new[]
                {
                    new WinWebAuthnCredentialParameter
                    {
                        CredentialType = WinWebAuthnPublicKeyCredentialType.PublicKey,
                        Alg = WinWebAuthnAlgorithm.ES256
                    }
                };
                var clientData = new WinWebAuthnClientData
                {
                    ClientDataJSON = clientDataJson,
                    HashAlgId = WinWebAuthnHashAlgorithm.Sha256
                };
                // For the exclude list, null or empty IDs are dropped and the rest are decoded.
                // This keeps a key that already holds one of these credentials from registering
                // again.
                var excludeCreds = (regParams.ExcludeCredentials ?? new string[0])
                    .Where(id => !string.IsNullOrEmpty(id))
                    .Select(id => new WinWebAuthnCredential
                    {
                        CredentialType = WinWebAuthnPublicKeyCredentialType.PublicKey,
                        Id = WebSafeBase64Converter.Decode(id)
                    })
                    .ToArray();

                // Unlike the HID path, which now asks for "preferred", UV is required here,
                // resident keys are not requested and no attestation is asked for. The hmac-secret
                // extension value is BitConverter.GetBytes(1), a four-byte integer 1, requesting
                // the extension for the new credential.
                var options = new WinWebAuthnMakeCredentialOptions
                {
                    TimeoutMilliseconds = (uint)(regParams.Timeout > 0 ? regParams.Timeout : 120000),
                    CredentialList = excludeCreds,
                    AuthenticatorAttachment = WinWebAuthnAuthenticatorAttachment.CrossPlatform,
                    UserVerificationRequirement = WinWebAuthnUserVerificationRequirement.Required,
                    AttestationConveyancePreference = WinWebAuthnAttestationConveyancePreference.None,
                    RequireResidentKey = false,
                    Extensions = new[]
                    {
                        new WinWebAuthnExtension { ExtensionIdentifier = "hmac-secret", Extension = BitConverter.GetBytes(1) }
                    }
                };

                // Modal call parented to the logon UI window. It returns the attestation or
                // throws, including the cancel exceptions handled below.
                attestation = WinWebAuthn.AuthenticatorMakeCredential(logonUiHwnd, rp, user, credentialParameters, clientData, options);
            }
            catch (WinWebAuthnUserCancelledException)
            {
                NorteRelEventLogger.WriteCpFidoRegistrationFailure(accountName, sessionId, "canceled (WinWebAuthn)", fromClient: remoteClientName, sid: userId);
                throw new Fido2AbortException();
            }
            catch (WinWebAuthnCancelCalledException)
            {
                NorteRelEventLogger.WriteCpFidoRegistrationFailure(accountName, sessionId, "canceled (WinWebAuthn)", fromClient: remoteClientName, sid: userId);
                throw new Fido2AbortException();
            }
            catch (Exception ex)
            {
                logger.Error("WinWebAuthn MakeCredential failed", ex);
                NorteRelEventLogger.WriteCpFidoRegistrationFailure(accountName, sessionId, $"WinWebAuthn exception {ex.GetType().Name}", fromClient: remoteClientName, sid: userId);
                throw new InvalidOperationException(CpStrings.FidoRegistrationFailed, ex);
            }

            // A null attestation, or one without authenticator data, is treated as failure before
            // any decoding.
            if (attestation?.AuthenticatorData == null)
            {
                NorteRelEventLogger.WriteCpFidoRegistrationFailure(accountName, sessionId, "empty attestation", fromClient: remoteClientName, sid: userId);
                throw new InvalidOperationException(CpStrings.FidoRegistrationFailed);
            }

            AuthenticatorData authenticatorData;
            try
            {
                // Decoded locally to read the credential ID, AAGUID and UV flag, and to wrap the
                // data into the attestation object sent below.
                authenticatorData = AuthenticatorData.Decode(attestation.AuthenticatorData);
            }
            catch (Exception ex)
            {
                logger.Error("WinWebAuthn registration: failed to decode authenticatorData", ex);
                NorteRelEventLogger.WriteCpFidoRegistrationFailure(accountName, sessionId, "authenticatorData decode failed", fromClient: remoteClientName, sid: userId);
                throw new InvalidOperationException(CpStrings.FidoRegistrationFailed, ex);
            }

            // Without attested credential data there is no credential ID to register, so the flow
            // stops here.
            if (authenticatorData?.AttestationData?.CredentialId == null)
            {
                logger.Error("WinWebAuthn registration: attested credential data is missing from authenticatorData");
                NorteRelEventLogger.WriteCpFidoRegistrationFailure(accountName, sessionId, "no attestation data", fromClient: remoteClientName, sid: userId);
                throw new InvalidOperationException(CpStrings.FidoRegistrationFailed);
            }

            var userVerified = authenticatorData.UserIsVerified;
            var aaguid = authenticatorData.AttestationData.Aaguid;

            // service へは "none" 形式の attestationObject として送る
            var attestationObject = new AttestationObject { Format = "none", AuthenticatorData = authenticatorData };
            // The wrapper holds only format "none" and the decoded authenticator data, and its
            // CBOR encoding is what the service receives. The API's own attestation statement is
            // not forwarded.
            var attestationData = new StandaloneAttestationData
            {
                CredentialId = authenticatorData.AttestationData.CredentialId,
                ClientDataJson = Encoding.UTF8.GetBytes(clientDataJson),
                AttestationObject = attestationObject.ToCbor().EncodeToBytes()
            };

            bool finished;
            try
            {
                var client = StandaloneServiceAccessHelper.CreateClient();
                try
                {
                    finished = client.FinishRegister(userId, attestationData);
                }
                finally
                {
                    StandaloneServiceAccessHelper.CloseClient(client);
                }
            }
            catch (Exception ex)
            {
                logger.Error("FinishRegister failed", ex);
                NorteRelEventLogger.WriteCpFidoRegistrationFailure(accountName, sessionId, "service not running", fromClient: remoteClientName, sid: userId);
                throw new InvalidOperationException(CpStrings.RegistrationCommFailed, ex);
            }

            if (!finished)
            {
                NorteRelEventLogger.WriteCpFidoRegistrationFailure(accountName, sessionId, "FinishRegister rejected", fromClient: remoteClientName, sid: userId);
                throw new InvalidOperationException(CpStrings.RegistrationCompleteFailed);
            }

            // Same value already sent to the service inside the attestation data.
            var credentialId = authenticatorData.AttestationData.CredentialId;
            var authenticatorName = ResolveAuthenticatorName(userId, credentialId);
            // No device key exists on this path, so the success entry carries null.
            NorteRelEventLogger.WriteCpFidoRegistrationSuccess(accountName, sessionId, authenticatorName, null, fromClient: remoteClientName, sid: userId);

            // HmacSecretEligible follows the UV flag, as on the HID path.
            return new FidoRegisterResult
            {
                AuthenticatorName = authenticatorName,
                DeviceKey = null,
                CredentialId = credentialId,
                Aaguid = aaguid,
                HmacSecretEligible = userVerified
            };
        }

        /// <summary>
        /// 登録直後に追加の assertion を行い、初回ログオン用キャッシュ（type1）の hmac-secret を取得する。
        /// 取得できなければ null。
        /// </summary>
        public byte[] AcquireHmacSecret(string userId, byte[] credentialId, PinParameter pinParam, IntPtr logonUiHwnd, Action<string> onStatus, Action<Action> onCancelReady)
        {
            // Every failure inside, a refused challenge included, is logged and returns null
            // instead of throwing. The caller learns only whether a secret was obtained.
            try
            {
                logger.Info("Acquiring hmac-secret via post-registration assertion for first-logon type1 cache.");

                StandaloneAuthParamResponse paramResponse;
                var client = StandaloneServiceAccessHelper.CreateClient();
                try
                {
                    // A new challenge is requested from the service for this assertion.
                    paramResponse = client.RequestChallenge(userId);
                }
                finally
                {
                    StandaloneServiceAccessHelper.CloseClient(client);
                }

                if (paramResponse == null || !paramResponse.Success)
                {
                    logger.Warn($"Post-registration assertion: RequestChallenge failed ({paramResponse?.ErrorMessage}). Logon will not complete (no type3 fallback).");
                    return null;
                }

                var authParams = StandaloneAuthParams.Deserialize(paramResponse.AuthParameterJson);
                // The challenge is fetched before branching, so both paths sign a service-issued
                // request.
                if (RemoteAccessInfoUtils.IsRemoteAccess)
                {
                    return AcquireHmacSecretViaWinWebAuthn(authParams, logonUiHwnd, onStatus);
                }

                // Built with the shared helper, so it carries the same fixed hmac-secret salt as
                // the requests in ExecuteAuthentication.
                var authParam = BuildAuthenticateParameter(authParams);
                AuthenticateResponse authResponse;
                using (var deviceManager = new HidUsbDeviceManager<PublicKeyCredentialUserEntity>())
                {
                    deviceManager.WaitsIfNoDevice = true;
                    deviceManager.DeviceTimeout = TimeSpan.FromMilliseconds(authParams.Timeout > 0 ? authParams.Timeout : 120000);
                    deviceManager.StatusChanged += (s, e) =>
                    {
                        // The touch prompt is replaced with a "touch again" text; other statuses
                        // use the normal mapping.
                        var message = e.Status == Fido2ProcessStatus.DeviceRequest ? CpStrings.TouchFidoKeyAgain : StatusToMessage(e.Status);
                        if (message != null)
                        {
                            onStatus?.Invoke(message);
                        }
                    };

                    if (onCancelReady != null)
                    {
                        onCancelReady(deviceManager.Abort);
                    }

                    try
                    {
                        // Unlike ExecuteAuthentication, there is no per-exception handling here.
                        // Any failure, cancellation included, reaches the outer catch and yields
                        // null.
                        authResponse = deviceManager.Authenticate(authParam, pinParam);
                    }
                    finally
                    {
                        if (onCancelReady != null)
                        {
                            onCancelReady(null);
                        }
                    }
                }

                byte[] hmacSecret = null;
                // Same extraction as the logon path: null unless the key returned an hmac-secret
                // response model.
                if (authResponse?.ExtensionResponse != null && authResponse.ExtensionResponse.TryGetValue("hmac-secret", out object ext))
                {
                    if (ext is HmacSecretAuthResponseModel hm)
                    {
                        hmacSecret = hm.Secret1;
                    }
                }

                logger.Info($"Post-registration assertion completed. hmacSecretAcquired={hmacSecret != null}");
                return hmacSecret;
            }
            catch (Exception ex)
            {
                logger.Warn($"Post-registration hmac-secret acquisition failed (logon will not complete, no type3 fallback): {ex.Message}");
                return null;
            }
        }

        private byte[] AcquireHmacSecretViaWinWebAuthn(StandaloneAuthParams authParams, IntPtr logonUiHwnd, Action<string> onStatus)
        {
            // Without a parent window the WebAuthn call cannot be made, so null is returned at
            // once.
            if (logonUiHwnd == IntPtr.Zero)
            {
                logger.Warn("Post-registration hmac-secret (WinWebAuthn): hwnd unavailable; cannot acquire. Logon will not complete.");
                return null;
            }

            try
            {
                onStatus?.Invoke(CpStrings.TouchFidoKeyAgain);

                var clientDataJson = authParams.BuildClientDataJson();
                var clientData = new WinWebAuthnClientData
                {
                    ClientDataJSON = clientDataJson,
                    HashAlgId = WinWebAuthnHashAlgorithm.Sha256
                };
                var allowCreds = (authParams.AllowCredentialIds ?? new string[0])
                    .Where(id => !string.IsNullOrEmpty(id))
                    .Select(id => new WinWebAuthnCredential
                    {
                        CredentialType = WinWebAuthnPublicKeyCredentialType.PublicKey,
                        Id = WebSafeBase64Converter.Decode(id)
                    })
                    .ToArray();

                // UV is always required here, whatever the service's setting, and the fixed salt
                // is the same one the logon requests use.
                var options = new WinWebAuthnGetAssertionOptions
                {
                    TimeoutMilliseconds = (uint)(authParams.Timeout > 0 ? authParams.Timeout : 120000),
                    CredentialList = allowCreds,
                    AuthenticatorAttachment = WinWebAuthnAuthenticatorAttachment.CrossPlatform,
                    UserVerificationRequirement = WinWebAuthnUserVerificationRequirement.Required,
                    Extensions = new WinWebAuthnExtension[] { },
                    HmacSecretSaltValues = new WinWebAuthnHmacSecretSaltValues
                    {
                        GlobalHmacSalt = new WinWebAuthnHmacSecretSalt { First = HmacSecretSalt }
                    }
                };

                // A null assertion, or one without hmac-secret output, yields null. Exceptions,
                // cancellation included, are caught below.
                var hmacSecret = WinWebAuthn.AuthenticatorGetAssertion(logonUiHwnd, authParams.RpId, clientData, options, false)?.HmacSecret?.First;
                logger.Info($"Post-registration assertion (WinWebAuthn) completed. hmacSecretAcquired={hmacSecret != null}");
                return hmacSecret;
            }
            catch (Exception ex)
            {
                logger.Warn($"Post-registration hmac-secret (WinWebAuthn) failed (logon will not complete): {ex.Message}");
                return null;
            }
        }

        #endregion

        #region Private helpers

        /// <summary>
        /// PIN 未設定のキーであれば CP 上で PIN を設定してから登録を再試行する（最大 3 回）。
        /// </summary>
        private static RegisterResponse RegisterWithPinSetup(HidUsbDeviceManager<PublicKeyCredentialUserEntity> deviceManager, RegisterParameter regParam, PinParameter pinParam, IPinSettingParameterProvider pinSettingProvider, Action<string> onStatus)
        {
            // Counts PIN settings; Register is called again after each successful SetPin. Trace:
            // the first three PIN-unset errors each set a PIN and retry, and the fourth raises
            // attempt to 4, over the limit. At most four Register calls and three SetPin calls are
            // made.
            var attempt = 0;
            while (true)
            {
                try
                {
                    return deviceManager.Register(regParam, pinParam);
                }
                catch (Fido2ShouldSetPinException ex)
                {
                    // Without a provider for a new PIN, the original exception propagates
                    // unchanged to the caller's PIN-not-set handler.
                    if (pinSettingProvider == null)
                    {
                        throw;
                    }

                    if (++attempt > 3)
                    {
                        logger.Warn("RegisterWithPinSetup: SetPin retry limit exceeded");
                        throw new InvalidOperationException(CpStrings.PinSetFailed, ex);
                    }

                    logger.Info($"RegisterWithPinSetup: PIN-unset key detected. Setting a PIN on the CP (attempt {attempt}). deviceKey={ex.DeviceKey}");
                    onStatus?.Invoke(CpStrings.SettingNewPin);

                    // SetPin targets the device named in the exception. A false result ends the
                    // loop at once instead of retrying.
                    if (!deviceManager.SetPin(pinSettingProvider, ex.DeviceKey))
                    {
                        logger.Warn("RegisterWithPinSetup: SetPin returned false");
                        throw new InvalidOperationException(CpStrings.PinSetFailed);
                    }

                    logger.Info("RegisterWithPinSetup: SetPin succeeded. Retrying registration");
                }
            }
        }

        /// <summary>
        /// Translates the service's register parameters into the FIDO library's creation options
        /// for the HID path.
        /// </summary>
        private static RegisterParameter BuildRegisterParameter(StandaloneRegisterParams regParams)
        {
            var rp = new PublicKeyCredentialRpEntity
            {
                Id = regParams.RpId,
                Name = regParams.RpName
            };

            // The user ID is sent base64url-encoded by the service and decoded to raw bytes here.
            var user = new PublicKeyCredentialUserEntity
            {
                Id = WebSafeBase64Converter.Decode(regParams.UserId),
                Name = regParams.UserName,
                DisplayName = regParams.UserDisplayName
            };

            var pubKeyCredParams = new PublicKeyCredentialParameters[]
            {
                new PublicKeyCredentialParameters
                {
                    Type = PublicKeyCredentialType.PublicKey,
                    Algorithm = Algorithm.ES256
                }
            };

            PublicKeyCredentialDescriptor[] excludeCredentials = null;
            // A null or empty exclude list stays null. Otherwise every ID is decoded as given,
            // without the empty-ID filter used on the WebAuthn path.
            if (regParams.ExcludeCredentials != null && regParams.ExcludeCredentials.Length > 0)
            {
                excludeCredentials = regParams.ExcludeCredentials
                    .Select(id => new PublicKeyCredentialDescriptor
                    {
                        Type = PublicKeyCredentialType.PublicKey,
                        Id = WebSafeBase64Converter.Decode(id)
                    })
                    .ToArray();
            }

            // UV はサーバーから渡された値に従う（未指定・不明は required）
            UserVerificationRequirement userVerification;
            // Null or unrecognized values, "required" included, map to Required. Example:
            // "Preferred" lowercases to "preferred" and maps to Preferred.
            switch (regParams.UserVerificationRequirement?.ToLower())
            {
                case "preferred":
                    userVerification = UserVerificationRequirement.Preferred;
                    break;
                case "discouraged":
                    userVerification = UserVerificationRequirement.Discouraged;
                    break;
                default:
                    userVerification = UserVerificationRequirement.Required;
                    break;
            }

            // The timeout follows the usual rule, with non-positive becoming 120000 ms, and
            // attestation conveyance is set to none.
            var creationOptions = new PublicKeyCredentialCreationOptions
            {
                Rp = rp,
                User = user,
                Challenge = WebSafeBase64Converter.Decode(regParams.Challenge),
                PubKeyCredParams = pubKeyCredParams,
                Timeout = regParams.Timeout > 0 ? regParams.Timeout : 120000,
                ExcludeCredentials = excludeCredentials,
                AttestationConveyancePreference = AttestationConveyancePreference.None,
                AuthenticatorSelection = new AuthenticatorSelectionCriteria { UserVerification = userVerification }
            };

            // discouraged 以外では hmac-secret 拡張を要求する
            if (userVerification != UserVerificationRequirement.Discouraged)
            {
                // Boolean true asks the key to create the credential with hmac-secret enabled.
                creationOptions.Extensions = new Dictionary<string, object> { { "hmac-secret", true } };
            }

            // AppId is set to the RP ID, and client data is produced by
            // StandaloneClientDataGenerator.
            return new RegisterParameter
            {
                CreationOptions = creationOptions,
                Origin = regParams.Origin,
                ClientDataGenerator = new StandaloneClientDataGenerator(),
                AppId = regParams.RpId
            };
        }

        /// <summary>
        /// Builds the HID-path assertion request from the service's parameters. Both
        /// ExecuteAuthentication and AcquireHmacSecret use it, so both send the same salt.
        /// </summary>
        private static AuthenticateParameter BuildAuthenticateParameter(StandaloneAuthParams authParams)
        {
            UserVerificationRequirement userVerification;
            // Null or unknown values, and "required", map to Required. On the WebAuthn logon path
            // the same inputs map to Preferred.
            switch (authParams.UserVerificationRequirement?.ToLower())
            {
                case "preferred":
                    userVerification = UserVerificationRequirement.Preferred;
                    break;
                case "discouraged":
                    userVerification = UserVerificationRequirement.Discouraged;
                    break;
                default:
                    userVerification = UserVerificationRequirement.Required;
                    break;
            }

            // Null rather than an empty array when the service names no credentials. Otherwise
            // each ID is base64url-decoded into a public-key descriptor.
            var allowCredentials = authParams.AllowCredentialIds != null && authParams.AllowCredentialIds.Length > 0
                ? authParams.AllowCredentialIds
                    .Select(id => new PublicKeyCredentialDescriptor
                    {
                        Type = PublicKeyCredentialType.PublicKey,
                        Id = WebSafeBase64Converter.Decode(id)
                    })
                    .ToArray()
                : null;

            // The hmac-secret extension is requested with the fixed salt on every request,
            // whatever the UV level. The timeout uses the 120000 ms fallback.
            var requestOptions = new PublicKeyCredentialRequestOptions
            {
                RpId = authParams.RpId,
                Challenge = WebSafeBase64Converter.Decode(authParams.Challenge),
                Timeout = authParams.Timeout > 0 ? authParams.Timeout : 120000,
                AllowCredentials = allowCredentials,
                UserVerification = userVerification,
                Extensions = new Dictionary<string, object>
                {
                    { "hmac-secret", new HmacSecretAuthRequestModel(HmacSecretSalt) }
                }
            };

            return new AuthenticateParameter
            {
                RequestOptions = requestOptions,
                Origin = authParams.Origin,
                AppId = authParams.RpId,
                ClientDataGenerator = new StandaloneClientDataGenerator()
            };
        }

        /// <summary>
        /// Maps three library statuses to prompt texts. Null for every other status tells the
        /// callers to skip the update.
        /// </summary>
        private static string StatusToMessage(Fido2ProcessStatus status)
        {
            switch (status)
            {
                case Fido2ProcessStatus.DeviceMountWaiting:
                    return CpStrings.ConnectFidoKey;
                case Fido2ProcessStatus.DeviceSelecting:
                    return CpStrings.SelectFidoKeyToTouch;
                case Fido2ProcessStatus.DeviceRequest:
                    return CpStrings.TouchFidoKey;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Walks the inner-exception chain and logs at most five levels; any deeper levels are not
        /// logged.
        /// </summary>
        private static void LogInnerExceptions(Exception ex)
        {
            var inner = ex.InnerException;
            // Example: an exception with three nested inner exceptions logs depths 1, 2 and 3,
            // then stops when inner becomes null.
            for (var depth = 1; inner != null && depth <= 5; inner = inner.InnerException, depth++)
            {
                logger.Error($"  InnerException[{depth}]: [{inner.GetType().FullName}] {inner.Message}");
            }
        }

        #endregion

        /// <summary>
        /// Outcome of ResolveAndCheckAccount. Sid and AccountName are set only for Success and
        /// NotRegistered.
        /// </summary>
        public class AccountResolveResult
        {
            public AccountResolveStatus Status { get; set; }

            public string Sid { get; set; }

            public string AccountName { get; set; }
        }

        /// <summary>
        /// Outcome of a successful logon. Password is null when no cache entry could be decrypted,
        /// and DeviceKey is null on the WebAuthn path.
        /// </summary>
        public class FidoAuthResult
        {
            public string Password { get; set; }

            public string AuthenticatorName { get; set; }

            public string DeviceKey { get; set; }

            public byte[] CredentialId { get; set; }

            public byte[] HmacSecret { get; set; }

            public byte[] Aaguid { get; set; }

            public bool IsMasterKey { get; set; }

            public bool AllowMasterKeyPasswordCache { get; set; }

            public bool UserVerified { get; set; }
        }

        /// <summary>
        /// Outcome of a successful registration. HmacSecretEligible reflects the UV flag of the new
        /// credential's authenticator data, and DeviceKey is null on the WebAuthn path.
        /// </summary>
        public class FidoRegisterResult
        {
            public string AuthenticatorName { get; set; }

            public string DeviceKey { get; set; }

            public byte[] CredentialId { get; set; }

            public byte[] Aaguid { get; set; }

            public bool HmacSecretEligible { get; set; }
        }

        /// <summary>
        /// type/challenge/origin/crossOrigin を持つ clientDataJSON を生成する。
        /// </summary>
        private sealed class StandaloneClientDataGenerator : IClientDataGenerator
        {
            /// <summary>
            /// Example: challenge bytes 01 02 03 encode to "AQID", giving
            /// {"type":"webauthn.create","challenge":"AQID","origin":…,"crossOrigin":false}, with
            /// the origin inserted as given.
            /// </summary>
            public string GenerateRegisterClientData(byte[] challenge, string origin)
            {
                var encodedChallenge = WebSafeBase64Converter.Encode(challenge);
                return "{\"type\":\"webauthn.create\",\"challenge\":\"" + encodedChallenge + "\",\"origin\":\"" + origin + "\",\"crossOrigin\":false}";
            }

            /// <summary>
            /// Same layout as the register variant, but with type "webauthn.get".
            /// </summary>
            public string GenerateAuthenticateClientData(byte[] challenge, string origin)
            {
                var encodedChallenge = WebSafeBase64Converter.Encode(challenge);
                return "{\"type\":\"webauthn.get\",\"challenge\":\"" + encodedChallenge + "\",\"origin\":\"" + origin + "\",\"crossOrigin\":false}";
            }
        }

        /// <summary>
        /// Adapter that forwards the library's Debug, Info and Warn calls, with or without an
        /// exception, to one log4net logger.
        /// </summary>
        private sealed class Log4netFido2Logger : Misaria.Norterel.Fido2.IFido2LibDebugLogger
        {
            private readonly log4net.ILog _log;

            public Log4netFido2Logger(log4net.ILog log)
            {
                // The wrapped logger is fixed at construction; the static constructor passes the
                // "Fido2Lib" logger.
                _log = log;
            }

            public void Debug(string msg)
            {
                _log.Debug(msg);
            }

            public void Debug(string msg, Exception ex)
            {
                _log.Debug(msg, ex);
            }

            public void Info(string msg)
            {
                _log.Info(msg);
            }

            public void Info(string msg, Exception ex)
            {
                _log.Info(msg, ex);
            }

            public void Warn(string msg)
            {
                _log.Warn(msg);
            }

            public void Warn(string msg, Exception ex)
            {
                _log.Warn(msg, ex);
            }
        }

        /// <summary>
        /// Result codes of ResolveAndCheckAccount, which checks for Empty first, then NotFound,
        /// then NotRegistered, then Success.
        /// </summary>
        public enum AccountResolveStatus
        {
            /// <summary>
            /// Account resolved and its credential file exists.
            /// </summary>
            Success = 0,
            /// <summary>
            /// Input was null, empty or whitespace only.
            /// </summary>
            Empty = 1,
            /// <summary>
            /// No live lookup, UPN cache entry, SID-name cache entry or local profile matched.
            /// </summary>
            NotFound = 2,
            /// <summary>
            /// Account resolved, but no credential file named after its SID exists.
            /// </summary>
            NotRegistered = 3,
        }
    }
}
