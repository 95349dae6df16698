/*
 * Checks, without any server, that the person at the PC holds an authenticator registered as
 * administrator. AuthenticateAsync loads the admin devices from the credential store and builds
 * clientDataJSON locally with a random challenge. It runs CallGetAssertion on a worker thread,
 * then verifies the assertion in this order: the credential ID is registered, the RP ID hash
 * matches, the user verification flag is set and the signature is valid. Every outcome, including
 * unexpected exceptions, comes back as a Result rather than being thrown, and MakeAdminUserEntity
 * supplies the fixed user entity shared by all store calls.
 */
using Misaria.Norterel.Fido2.Network.Data;
using Misaria.Norterel.Fido2.Utils.Encoding;
using Misaria.Norterel.FidoStandalone.Common.Define;
using Misaria.Norterel.FidoStandalone.Common.Store;
using Misaria.Norterel.WinWebAuthnApi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Misaria.Norterel.FidoStandalone.Administrate.Services
{
    /// <summary>
    /// 管理者認証モジュール。
    /// 管理者FIDO登録済み認証器を使って GetAssertion を呼ぶ：
    /// clientDataJSONはRPサーバー不要なのでクライアント側で組み立て、
    /// 戻りのassertionはFIDO登録済みIDとの一致、RP IDハッシュ、UVフラグ、署名を検証する。
    /// </summary>
    public class AdminAuthService
    {
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(AdminAuthService));

        /// <summary>
        /// Outcome of one attempt. Success is true only when every check passes. Cancelled is set
        /// only for the two cancellation exceptions, and ErrorMessage then stays null. All other
        /// failures set ErrorMessage.
        /// </summary>
        public class Result
        {
            public bool Success { get; set; }
            /// <summary>ユーザーがダイアログを閉じた／Cancelを押したなど。</summary>
            public bool Cancelled { get; set; }
            public string ErrorMessage { get; set; }
        }

        /// <summary>管理者認証を走らせる。UI hwndは呼び出し元から受け取る。</summary>
        public async Task<Result> AuthenticateAsync(IntPtr hwnd)
        {
            try
            {
                var adminStore = new CredentialFileStore(StandalonePathConst.AdminCredentialDir);
                var userEntity = MakeAdminUserEntity();

                var devices = adminStore.GetDevices(userEntity);
                // With no registered admin device there is nothing to offer the authenticator, so
                // the attempt fails before any dialog opens.
                if (devices.Count == 0)
                {
                    return new Result { Success = false, ErrorMessage = Properties.AdminStrings.AdminAuthNoDevices };
                }

                // RP IDは設定から取得する
                var setting = StandaloneSettingDefine.Load();

                // challengeは本来RPサーバーが発行するので、PCで用意する（RPサーバーが存在しない構成でもOK）。
                // 中身はランダムでよい。
                var challengeBytes = new byte[32];
                using (var rng = new RNGCryptoServiceProvider())
                {
                    rng.GetBytes(challengeBytes);
                }
                var challengeB64 = WebSafeBase64Converter.Encode(challengeBytes);
                var rpId = setting.RpId;
                var origin = "https://" + rpId;

                // The JSON is built by plain concatenation. The same string goes to the platform
                // API and is hashed at the signature step, so both uses must see identical bytes
                // or the signature check fails.
                var clientDataJson =
                    "{\"type\":\"webauthn.get\",\"challenge\":\"" + challengeB64 + "\",\"origin\":\"" + origin +
                    "\",\"crossOrigin\":false}";
                var clientDataBytes = Encoding.UTF8.GetBytes(clientDataJson);

                // GetAssertion（Windows Hello要求ダイアログはここから起動）
                WinWebAuthnAssertion assertion = null;
                Exception wwaException = null;
                // The blocking native call runs on a thread-pool thread, which keeps the UI thread
                // free. The lambda catches every exception into wwaException, so the await never
                // throws and cancellations can be told apart below. Only non-cancellation errors
                // are logged.
                await Task.Run(() =>
                {
                    try
                    {
                        assertion = CallGetAssertion(hwnd, rpId, clientDataJson, devices);
                    }
                    catch (WinWebAuthnUserCancelledException ex1) { wwaException = ex1; }
                    catch (WinWebAuthnCancelCalledException ex2) { wwaException = ex2; }
                    catch (Exception ex) { logger.Warn("WinWebAuthn GetAssertion failed", ex); wwaException = ex; }
                });

                if (wwaException is WinWebAuthnUserCancelledException || wwaException is WinWebAuthnCancelCalledException)
                {
                    return new Result { Success = false, Cancelled = true };
                }
                if (wwaException != null)
                {
                    return new Result { Success = false, ErrorMessage = string.Format(Properties.AdminStrings.UserMsgAuthenticatorError, wwaException.Message) };
                }

                // 戻り値credentialIdと、ストアに登録済みの管理者認証情報を突き合わせる
                var allCreds = adminStore.GetCredentials(userEntity);
                // The returned ID and each stored descriptor ID are compared as web-safe base64
                // strings, which amounts to byte equality. The public key of the match is then
                // used for the signature.
                var credIdStr = WebSafeBase64Converter.Encode(assertion.Credential.Id);
                var matched = allCreds.FirstOrDefault(c => WebSafeBase64Converter.Encode(c.Descriptor.Id) == credIdStr);
                if (matched == null)
                {
                    return new Result { Success = false, ErrorMessage = Properties.AdminStrings.AdminAuthReturnedNotRegistered };
                }

                var authData = AuthenticatorData.Decode(assertion.AuthenticatorData);
                using (var sha256 = SHA256.Create())
                {
                    // The first 32 bytes of authenticator data must equal SHA-256 of the UTF-8 RP
                    // ID, which shows the assertion was made for this RP ID.
                    var expectedRpIdHash = sha256.ComputeHash(Encoding.UTF8.GetBytes(rpId));
                    if (!authData.RpIdHash.SequenceEqual(expectedRpIdHash))
                    {
                        return new Result { Success = false, ErrorMessage = Properties.AdminStrings.AdminAuthRpIdMismatch };
                    }
                }
                // 管理者認証＝UVフラグも必須条件とする
                if (!authData.UserIsVerified)
                {
                    return new Result { Success = false, ErrorMessage = Properties.AdminStrings.AdminAuthUvNotCompleted };
                }
                byte[] clientDataHash;
                using (var sha256 = SHA256.Create())
                {
                    clientDataHash = sha256.ComputeHash(clientDataBytes);
                }
                // WebAuthn signs authenticatorData followed by SHA-256 of clientDataJSON. For
                // example, 37 bytes of minimal authenticator data plus the 32-byte hash make a
                // 69-byte message.
                var signedData = assertion.AuthenticatorData.Concat(clientDataHash).ToArray();
                if (!matched.PublicKey.VerifySignature(signedData, assertion.Signature))
                {
                    return new Result { Success = false, ErrorMessage = Properties.AdminStrings.AdminAuthSignatureFailed };
                }

                // SignCountを更新する（失敗しても認証は成功扱い）
                if (authData.SignCount > 0)
                {
                    // A sign count of zero means the authenticator keeps no counter, so the store
                    // is left untouched.
                    try
                    {
                        adminStore.UpdateSignCount(userEntity, assertion.Credential.Id, authData.SignCount);
                    }
                    catch (Exception ex)
                    {
                        logger.Warn("Failed to update SignCount (not fatal)", ex);
                    }
                }

                logger.Info("Administrator authentication succeeded. CredentialId=" + credIdStr);
                return new Result { Success = true };
            }
            catch (Exception ex)
            {
                logger.Error("AdminAuthService failed", ex);
                // Any exception from the store, the settings load or decoding ends here as a
                // failure that carries the exception message, with Cancelled false.
                return new Result { Success = false, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Requests SHA-256 for clientDataJSON and a timeout of 120 × 1000 = 120000 ms (two
        /// minutes). It accepts cross-platform (roaming) authenticators only, requires user
        /// verification and passes no extensions.
        /// </summary>
        private static WinWebAuthnAssertion CallGetAssertion(
            IntPtr hwnd, string rpId, string clientDataJson, IEnumerable<StandaloneDeviceCredential> devices)
        {
            var clientData = new WinWebAuthnClientData
            {
                ClientDataJSON = clientDataJson,
                HashAlgId = WinWebAuthnHashAlgorithm.Sha256
            };

            // Devices with a null or empty CredentialId are skipped. The rest are decoded from
            // web-safe base64, so the authenticator is asked only for the stored admin
            // credentials.
            var allowCredentials = devices
                .Where(d => !string.IsNullOrEmpty(d.CredentialId))
                .Select(d => new WinWebAuthnCredential
                {
                    CredentialType = WinWebAuthnPublicKeyCredentialType.PublicKey,
                    Id = WebSafeBase64Converter.Decode(d.CredentialId)
                })
                .ToArray();

            var options = new WinWebAuthnGetAssertionOptions
            {
                TimeoutMilliseconds = 120 * 1000,
                CredentialList = allowCredentials,
                AuthenticatorAttachment = WinWebAuthnAuthenticatorAttachment.CrossPlatform,
                UserVerificationRequirement = WinWebAuthnUserVerificationRequirement.Required,
                Extensions = new WinWebAuthnExtension[] { }
            };

            return WinWebAuthn.AuthenticatorGetAssertion(hwnd, rpId, clientData, options, false);
        }

        /// <summary>管理者認証用のPublicKeyCredentialUserEntity。固定値。</summary>
        private static PublicKeyCredentialUserEntity MakeAdminUserEntity()
        {
            // The user ID is the 5 UTF-8 bytes of "admin". GetDevices, GetCredentials and
            // UpdateSignCount all receive this same entity.
            var userIdBytes = Encoding.UTF8.GetBytes("admin");
            return new PublicKeyCredentialUserEntity
            {
                Id = userIdBytes,
                Name = "Administrator",
                DisplayName = "Administrator"
            };
        }
    }
}
