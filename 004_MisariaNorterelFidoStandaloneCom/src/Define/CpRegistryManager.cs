/*
 * Writes the Windows credential-provider registration and the ProhibitFallbacks value under HKLM,
 * and separately toggles SystemComponent on this product's uninstall entry. Apply runs three steps
 * in a fixed order: the provider key, then the filter key with the same CLSID, then secure mode.
 * Secure mode is only set when the provider is also enabled, so through Apply it can't stay on
 * without the provider. Registry exceptions are not caught here. A failure partway through leaves
 * the earlier steps applied and propagates to the caller.
 */
using log4net;
using Microsoft.Win32;

namespace Misaria.Norterel.FidoStandalone.Common.Define
{
    /// <summary>
    /// Credential Provider 用レジストリの各操作を担当する
    /// </summary>
    public static class CpRegistryManager
    {
        /// <summary>
        /// Root holding one subkey per registered provider CLSID; SetSecureMode also writes
        /// ProhibitFallbacks directly on this key.
        /// </summary>
        private const string CpProvidersKey
            = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers";

        private const string CpFiltersKey
            = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Provider Filters";

        /// <summary>
        /// Subkey name used under both the provider root and the filter root.
        /// </summary>
        private const string CpClassId = "{C1D2E3F4-A5B6-4789-0A1B-2C3D4E5F6789}";
        private const string CpName    = "FidoStandaloneCredentialProvider";

        private const string ProhibitFallbacksName = "ProhibitFallbacks";
        private const string UninstallRootKey      = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string SystemComponentName   = "SystemComponent";

        private static readonly ILog logger = LogManager.GetLogger(typeof(CpRegistryManager));

        // ===================================================================
        // Public メソッド
        // ===================================================================

        /// <summary>設定値をレジストリに反映（管理者権限で呼ぶこと）</summary>
        public static void Apply(bool cpEnabled, bool secureModeEnabled)
        {
            logger.Info($"Starting CP registry application. " +
                        $"IsCpEnabled={cpEnabled}, IsSecureModeEnabled={secureModeEnabled}");
            SetCpEnabled(cpEnabled);
            SetFilterRegistered(cpEnabled);
            // The AND means Apply(false, true) deletes ProhibitFallbacks instead of setting it.
            SetSecureMode(cpEnabled && secureModeEnabled);
            logger.Info("CP registry application completed.");
        }

        /// <summary>64ビットビューで HKLM を開く</summary>
        private static RegistryKey OpenHklm64()
        {
            // The explicit 64-bit view keeps writes in the native registry even from a 32-bit
            // process on 64-bit Windows, where HKLM\SOFTWARE would otherwise be redirected.
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        }

        // ===================================================================
        // Private — CP 登録 / 削除
        // ===================================================================

        private static void SetCpEnabled(bool enabled)
        {
            using (var hklm = OpenHklm64())
            {
                if (enabled)
                {
                    // CreateSubKey opens the key when it already exists, so enabling twice only
                    // rewrites the default value.
                    using (var key = hklm.CreateSubKey($@"{CpProvidersKey}\{CpClassId}", writable: true))
                    {
                        // 既定値（REG_SZ）= CP の表示名
                        key.SetValue("", CpName, RegistryValueKind.String);
                    }
                    logger.Info($"Registered key under Credential Providers. CLSID={CpClassId}");
                }
                else
                {
                    using (var cpRoot = hklm.OpenSubKey(CpProvidersKey, writable: true))
                    {
                        // The null check covers a missing providers root, and throwOnMissingSubKey
                        // false makes removing an absent registration a no-op; the log line below
                        // is written either way.
                        cpRoot?.DeleteSubKeyTree(CpClassId, throwOnMissingSubKey: false);
                    }
                    logger.Info($"Deleted key from Credential Providers. CLSID={CpClassId}");
                }
            }
        }

        // ===================================================================
        // Public — アンインストール防止
        // ===================================================================

        /// <summary>
        /// アンインストール防止フラグに応じて、アプリ登録（ProductRegistryKey）の
        /// アンインストールキー（{SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{GUID}}）
        /// に SystemComponent を書き込む / 削除する。
        /// Add/Remove Programs（全アカウント共通）のレジストリキーのため管理者権限で実行すること。
        /// </summary>
        /// <param name="enabled">true: SystemComponent=1 で一覧から隠す / false: 削除して戻す</param>
        public static void SetUninstallProtected(bool enabled)
        {
            logger.Info($"Starting uninstall protection registry application. " +
                        $"IsUninstallProtected={enabled}");

            // ProductRegistryKey wraps ProductId in braces, so a missing ProductId yields "{}"
            // rather than null, which is why that literal is tested with null or empty.
            var productRegistryKey = ProductInfoDefine.InternalSetting?.ProductRegistryKey;
            if (string.IsNullOrEmpty(productRegistryKey) ||
                productRegistryKey == "{}")
            {
                logger.Warn($"Failed to load ProductInfo.xml or ProductId is empty. Path={ProductInfoDefine.InternalSettingPath}");
                return;
            }

            var subKeyPath = $@"{UninstallRootKey}\{productRegistryKey}";
            // Opened through Registry.LocalMachine with the process's default view, unlike the
            // provider methods that go through OpenHklm64.
            using (var key = Registry.LocalMachine.OpenSubKey(subKeyPath, writable: true))
            {
                // A missing uninstall entry is only logged; the method never creates it.
                if (key == null)
                {
                    logger.Warn($"Uninstall key not found. Key={subKeyPath}");
                    return;
                }

                if (enabled)
                {
                    key.SetValue(SystemComponentName, 1, RegistryValueKind.DWord);
                    logger.Info($"Set SystemComponent=1 (hidden from the app list). Key={subKeyPath}");
                }
                else
                {
                    // Disabling deletes the value instead of writing 0, and throwOnMissingValue
                    // false tolerates a value that was never set.
                    key.DeleteValue(SystemComponentName, throwOnMissingValue: false);
                    logger.Info($"Deleted SystemComponent (shown in the app list). Key={subKeyPath}");
                }
            }
        }

        /// <summary>
        /// Mirrors SetCpEnabled for the filters root; Apply passes it the same flag, so provider
        /// and filter registration stay paired.
        /// </summary>
        private static void SetFilterRegistered(bool enabled)
        {
            using (var hklm = OpenHklm64())
            {
                if (enabled)
                {
                    using (var key = hklm.CreateSubKey($@"{CpFiltersKey}\{CpClassId}", writable: true))
                    {
                        // 既定値（REG_SZ）= フィルタの表示名
                        key.SetValue("", CpName, RegistryValueKind.String);
                    }
                    logger.Info($"Registered key under Credential Provider Filters. CLSID={CpClassId}");
                }
                else
                {
                    using (var filterRoot = hklm.OpenSubKey(CpFiltersKey, writable: true))
                    {
                        filterRoot?.DeleteSubKeyTree(CpClassId, throwOnMissingSubKey: false);
                    }
                    logger.Info($"Deleted key from Credential Provider Filters. CLSID={CpClassId}");
                }
            }
        }

        // ===================================================================
        // Private — セキュアモード（ProhibitFallbacks）
        // ===================================================================

        private static void SetSecureMode(bool enabled)
        {
            using (var hklm = OpenHklm64())
            {
                if (enabled)
                {
                    // OpenSubKey returns null when the providers root does not exist, and the
                    // null-conditional call then writes nothing.
                    using (var key = hklm.OpenSubKey(CpProvidersKey, writable: true))
                    {
                        // ProhibitFallbacks is a DWORD on the providers root itself, not on the
                        // CLSID subkey.
                        key?.SetValue(ProhibitFallbacksName, 1, RegistryValueKind.DWord);
                    }
                    logger.Info("SecureMode enabled (ProhibitFallbacks=1).");
                }
                else
                {
                    using (var key = hklm.OpenSubKey(CpProvidersKey, writable: true))
                    {
                        key?.DeleteValue(ProhibitFallbacksName, throwOnMissingValue: false);
                    }
                    logger.Info("SecureMode disabled (deleted ProhibitFallbacks).");
                }
            }
        }
    }
}
