/*
 * Turns credential-provider logon and secure mode off once no logon credential remains. A
 * credential is any *.cred.enc file in the credential directory or a master key count above zero.
 * DisableCpIfNoCredential always rewrites the off state to the registry when no credential exists.
 * It clears and saves the two flags only if the saved settings still had one of them on.
 */
using System;
using System.IO;
using System.Linq;
using log4net;
using Misaria.Norterel.FidoStandalone.Common.Store;

namespace Misaria.Norterel.FidoStandalone.Common.Define
{
    /// <summary>
    /// 認証機器ログオンの安全ガード（Cp）。
    /// 
    /// ログオン用の認証機器（ログインID配下の端末）もマスターキーも
    /// 1つも登録されていない場合は、認証機器ログオンとセキュアモードを自動でOFFにする。
    /// </summary>
    public static class CpLogonGuard
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(CpLogonGuard));

        /// <summary>ログオン用の認証機器（ログインID配下の端末またはマスターキー）が1つでも登録されているか</summary>
        public static bool HasAnyLoginCredential()
        {
            var credDir = StandalonePathConst.CredentialDir;
            // Only the presence of a matching file is checked; the file is counted without being
            // read or decrypted.
            if (Directory.Exists(credDir) &&
                Directory.EnumerateFiles(credDir, "*.cred.enc").Any())
            {
                return true;
            }

            try
            {
                // A failure to open or count the master store is logged and treated as zero master
                // keys, so the guard goes on toward disabling instead of throwing.
                return new MasterCredentialStore(
                    StandalonePathConst.MasterCredentialDir).Count > 0;
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to get master key count. Treating as no master key.", ex);
                return false;
            }
        }

        /// <summary>
        /// 認証機器が1つも登録されていない場合は認証機器ログオンとセキュアモードを強制OFFにし、
        /// その結果を返す。
        /// </summary>
        public static AutoDisableResult DisableCpIfNoCredential()
        {
            if (HasAnyLoginCredential())
            {
                return AutoDisableResult.NoChange;
            }

            var settings = StandaloneSettingDefine.Load();
            // Captured before the flags are cleared; it decides both whether settings are saved
            // and which result is returned.
            var changedInSettings = settings.IsCpEnabled || settings.IsSecureModeEnabled;

            var registryApplied = true;
            // The registry step runs even when settings are already off, so the registry is
            // resynchronized; a failure here is recorded but does not stop the settings update.
            try
            {
                // Cp削除・フィルタ削除・ProhibitFallbacks削除の状態へ戻す
                CpRegistryManager.Apply(false, false);
            }
            catch (Exception ex)
            {
                registryApplied = false;
                logger.Error("Failed to apply authenticator logon disabling to the registry (administrator privileges required).", ex);
            }

            if (changedInSettings)
            {
                logger.Info("No authenticators available for logon remain, so turning authenticator logon / secure mode OFF automatically.");
                settings.IsCpEnabled = false;
                settings.IsSecureModeEnabled = false;
                // An exception from SaveViaService, such as a refused save, is not caught here and
                // reaches the caller.
                StandaloneSettingDefine.SaveViaService(settings);
            }

            // Registry failure takes precedence, so the caller gets RegistryFailed even when the
            // settings were just saved.
            if (!registryApplied) return AutoDisableResult.RegistryFailed;
            if (!changedInSettings)
            {
                // 設定はすでにOFFのため、レジストリのみ再同期した
                logger.Info("Authenticator logon is already OFF in settings. Resynchronized the registry only.");
                return AutoDisableResult.NoChange;
            }
            logger.Info("Authenticator logon auto-disable completed.");
            return AutoDisableResult.Disabled;
        }

        public enum AutoDisableResult
        {
            /// <summary>認証機器があり変更不要／設定はすでにOFFだった</summary>
            NoChange,
            /// <summary>設定OFFへの連動と、レジストリからのCp登録解除まで完了</summary>
            Disabled,
            /// <summary>レジストリへ反映できなかった（権限不足等）</summary>
            RegistryFailed
        }
    }
}
