/*
 * Backs the system settings tab. Eight checkbox properties mirror fields of
 * StandaloneSettingDefine, and a PropertyChanged handler registered in the constructor saves them
 * whenever a name listed in CheckboxProps changes. Load fills the properties from the stored
 * settings while _isLoading is raised, so those assignments do not write back.
 * SaveCheckboxSettings writes the settings through the service first and then the registry values
 * for the credential provider and uninstall protection. Clearing IsCpEnabled clears
 * IsSecureModeEnabled, and clearing AllowLogonWithoutCredential clears
 * ForceFidoRegistrationOnFirstLogon. ExportConfig and ImportConfig move the whole configuration to
 * and from a file and report through StatusMessage, message boxes and the event log; a successful
 * import calls Load again to refresh the view.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using Misaria.Norterel.FidoStandalone.Common.Define;
using Misaria.Norterel.FidoStandalone.Common.Export;
using Misaria.Norterel.FidoStandalone.Common.Logging;
using Misaria.Norterel.FidoStandalone.Common.Environment;
using Misaria.Norterel.FidoStandalone.Administrate.Properties;
using Misaria.Norterel.FidoStandalone.Administrate.Views;
using log4net;

namespace Misaria.Norterel.FidoStandalone.Administrate.ViewModels
{
    /// <summary>
    /// 「システム設定」タブのViewModel。
    /// CP(CredentialProvider)有効 / SecureモードON / 削除ロック / アンインストール保護 などの
    /// チェックボックスと、構成のエクスポート/インポートを扱う。
    /// </summary>
    public class SettingsViewModel : ViewModelBase
    {
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(SettingsViewModel));
        /// <summary>
        /// Backing fields for the checkbox properties. Load and the save-time check in
        /// SaveCheckboxSettings write some of them directly to skip the side effects of the
        /// setters.
        /// </summary>
        private bool _isCpEnabled;
        private bool _isSecureModeEnabled;
        private bool _isRemoveLockEnabled;
        private bool _isUninstallProtected;
        private bool _allowLogonWithoutCredential;
        private bool _forceFidoRegistrationOnFirstLogon;
        private bool _requirePasswordEveryTime;
        private bool _allowNonUvKeys;
        private string _statusMessage;
        /// <summary>
        /// While this is true, the constructor's handler ignores every change. Both places that set
        /// it reset it in a finally block, so an exception cannot leave auto-save switched off.
        /// </summary>
        private bool _isLoading;

        // 自動保存対象のチェックボックスプロパティ名一覧
        private static readonly string[] CheckboxProps = new[]
        {
            "IsCpEnabled", "IsSecureModeEnabled", "IsRemoveLockEnabled", "IsUninstallProtected", "AllowLogonWithoutCredential",
            "ForceFidoRegistrationOnFirstLogon", "RequirePasswordEveryTime", "AllowNonUvKeys"
        };

        /// <summary>
        /// The view model listens to its own PropertyChanged. Any notification naming a property in
        /// CheckboxProps saves the whole set. Notifications for StatusMessage or
        /// CanEditForceFidoRegistrationOnFirstLogon are not in the list and are ignored.
        /// </summary>
        public SettingsViewModel()
        {
            // 値が変わったら自動保存（ロード時は抑制）
            PropertyChanged += (s, e) =>
            {
                if (!_isLoading && Array.IndexOf(CheckboxProps, e.PropertyName) >= 0)
                {
                    // Each listed notification starts a full save of its own. A setter that also
                    // changes a second listed property can therefore cause more than one save for
                    // one click.
                    SaveCheckboxSettings();
                }
            };
        }

        /// <summary>CredentialProvider（logonUIへの統合）を有効化する</summary>
        public bool IsCpEnabled
        {
            get { return _isCpEnabled; }
            // Turning CP on is refused while CpLogonGuard reports no login credential. The setter
            // returns before SetProperty, so the field keeps its old value and nothing is saved
            // from here.
            set
            {
                // 認証器が0件の状態では CP を ON にしない（締め出しをここで防ぐ）。
                if (value && !CpLogonGuard.HasAnyLoginCredential())
                {
                    logger.Warn("Attempt to enable authenticator logon: canceled the change because no authenticator (user/master key) is registered.");
                    MessageBox.Show(
                        AdminStrings.SysMsgNoCredentialBody,
                        AdminStrings.SysMsgNoCredentialTitle,
                        MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                SetProperty(ref _isCpEnabled, value);
                // CPをOFFにしたらSecureモードも自動でOFF（ONには戻さない）
                if (!value)
                {
                    // Only turning CP off cascades. Turning CP back on leaves Secure mode off
                    // until that box is checked again.
                    IsSecureModeEnabled = false;
                }
            }
        }

        /// <summary>SecureモードをON/OFFする</summary>
        public bool IsSecureModeEnabled
        {
            get { return _isSecureModeEnabled; }
            set { SetProperty(ref _isSecureModeEnabled, value); }
        }

        /// <summary>削除ロックをON/OFFする</summary>
        public bool IsRemoveLockEnabled
        {
            get { return _isRemoveLockEnabled; }
            set { SetProperty(ref _isRemoveLockEnabled, value); }
        }

        /// <summary>アンインストール保護をON/OFFする</summary>
        public bool IsUninstallProtected
        {
            get { return _isUninstallProtected; }
            set { SetProperty(ref _isUninstallProtected, value); }
        }

        /// <summary>「認証デバイスなしでWindowsにログオンできる」をON/OFFする。
        /// ONのとき設定値はAllowed、OFFのときForceRegisterCredentialとして保存する。
        /// OFFにしたら「初回ログオン時に認証器の登録を強制する」もOFFにし、編集不可にする。</summary>
        public bool AllowLogonWithoutCredential
        {
            get { return _allowLogonWithoutCredential; }
            set
            {
                // The dependent flag is cleared after this property is set. So when value is
                // false, ForceFidoRegistrationOnFirstLogon ends up false whatever it held before.
                SetProperty(ref _allowLogonWithoutCredential, value);
                if (!value)
                {
                    ForceFidoRegistrationOnFirstLogon = false;
                }
                // CanEditForceFidoRegistrationOnFirstLogon is computed from this property and has
                // no setter, so its change is announced here for the binding to refresh. It is
                // raised even when value did not change.
                OnPropertyChanged(nameof(CanEditForceFidoRegistrationOnFirstLogon));
            }
        }

        /// <summary>「初回ログオン時に認証器の登録を強制する」をON/OFFする。
        /// このチェックボックスは「認証デバイスなしでWindowsにログオンできる」が有効な場合のみ有効にする。</summary>
        public bool ForceFidoRegistrationOnFirstLogon
        {
            get { return _forceFidoRegistrationOnFirstLogon; }
            set { SetProperty(ref _forceFidoRegistrationOnFirstLogon, value); }
        }

        /// <summary>「初回ログオン時に認証器の登録を強制する」を編集できるかどうか(XAMLバインド用)。</summary>
        public bool CanEditForceFidoRegistrationOnFirstLogon
        {
            // Read-only mirror of AllowLogonWithoutCredential. Its notification comes from that
            // property's setter.
            get { return AllowLogonWithoutCredential; }
        }

        /// <summary>「ログオンのたびにパスワードを求める」をON/OFFする。</summary>
        public bool RequirePasswordEveryTime
        {
            get { return _requirePasswordEveryTime; }
            set { SetProperty(ref _requirePasswordEveryTime, value); }
        }

        /// <summary>非UV鍵のFIDO認証を許可する。</summary>
        public bool AllowNonUvKeys
        {
            get { return _allowNonUvKeys; }
            set { SetProperty(ref _allowNonUvKeys, value); }
        }

        /// <summary>画面下部に表示するステータスメッセージ</summary>
        public string StatusMessage
        {
            get { return _statusMessage; }
            set { SetProperty(ref _statusMessage, value); }
        }

        /// <summary>
        /// 現在の設定ファイルを読み込んで各チェックボックスに反映する
        /// </summary>
        public void Load()
        {
            logger.Info("System settings load starting");
            // Raised before any assignment, so the setters below still notify the view but do not
            // call SaveCheckboxSettings for each field.
            _isLoading = true;
            try
            {
                StandaloneSettingDefine define = StandaloneSettingDefine.Load();
                // Written to the field rather than the property. This skips the credential check
                // and its warning dialog in the IsCpEnabled setter, and a stored false does not
                // clear IsSecureModeEnabled through the setter's cascade. The notification is
                // raised by hand instead.
                _isCpEnabled = define.IsCpEnabled;
                OnPropertyChanged(nameof(IsCpEnabled));
                IsSecureModeEnabled = define.IsSecureModeEnabled;
                IsRemoveLockEnabled = define.IsRemoveLockEnabled;
                IsUninstallProtected = define.IsUninstallProtected;
                // Only the exact string "Allowed" maps to true. "ForceRegisterCredential", null or
                // any other text maps to false.
                AllowLogonWithoutCredential = define.AllowLogonWithoutCredential == "Allowed";
                // Assigned after AllowLogonWithoutCredential, whose setter clears this flag when
                // false, so the stored value is what remains here. The save path applies the
                // dependency again by storing the AND of both flags.
                ForceFidoRegistrationOnFirstLogon = define.ForceFidoRegistrationOnFirstLogon;
                RequirePasswordEveryTime = define.RequirePasswordEveryTime;
                AllowNonUvKeys = define.AllowNonUvKeys;
                logger.Info("Settings load completed. "
                    + $"IsCpEnabled={IsCpEnabled}, IsSecureModeEnabled={IsSecureModeEnabled}, "
                    + $"IsRemoveLockEnabled={IsRemoveLockEnabled}, AllowLogonWithoutCredential={AllowLogonWithoutCredential}, "
                    + $"ForceFidoRegistrationOnFirstLogon={ForceFidoRegistrationOnFirstLogon}, RequirePasswordEveryTime={RequirePasswordEveryTime}, "
                    + $"AllowNonUvKeys={AllowNonUvKeys}");
            }
            finally
            {
                _isLoading = false;
            }
        }

        /// <summary>
        /// チェックボックスの値変更時に即座に設定ファイル(＋logonUIへの反映)を保存する。
        /// 設定ファイルはサービス経由で保存する。
        /// </summary>
        private void SaveCheckboxSettings()
        {
            // 認証器が0件なのに CP/セキュア がONならOFFに強制する（プロパティ経由を抜けた場合の最終防波堤）
            if ((IsCpEnabled || IsSecureModeEnabled) && !CpLogonGuard.HasAnyLoginCredential())
            {
                logger.Warn("Save-time check: forcing IsCpEnabled/IsSecureModeEnabled OFF because there are 0 authenticators.");
                // Both fields are cleared directly, so the cascade in the IsCpEnabled setter is
                // not involved. The two notifications are raised with _isLoading set, so the
                // handler does not start a nested save while this one runs.
                _isCpEnabled = false;
                _isSecureModeEnabled = false;
                _isLoading = true;
                try
                {
                    OnPropertyChanged(nameof(IsCpEnabled));
                    OnPropertyChanged(nameof(IsSecureModeEnabled));
                }
                finally
                {
                    _isLoading = false;
                }
            }

            logger.Info("Checkbox settings auto-save. "
                + $"IsCpEnabled={IsCpEnabled}, IsSecureModeEnabled={IsSecureModeEnabled}, "
                + $"IsRemoveLockEnabled={IsRemoveLockEnabled}, IsUninstallProtected={IsUninstallProtected}, AllowLogonWithoutCredential={AllowLogonWithoutCredential}");
            try
            {
                // Reloads the stored settings and overwrites only the fields this tab owns. Every
                // other value keeps what StandaloneSettingDefine.Load returned.
                StandaloneSettingDefine define = StandaloneSettingDefine.Load();
                define.IsCpEnabled = IsCpEnabled;
                define.IsSecureModeEnabled = IsSecureModeEnabled;
                define.IsRemoveLockEnabled = IsRemoveLockEnabled;
                define.IsUninstallProtected = IsUninstallProtected;
                // Inverse of the mapping in Load: true is stored as "Allowed" and false as
                // "ForceRegisterCredential".
                define.AllowLogonWithoutCredential = AllowLogonWithoutCredential
                    ? "Allowed"
                    : "ForceRegisterCredential";
                // Stored as the AND of both flags. For example, Allow=false with Force=true is
                // saved as false, even if the view still holds true.
                define.ForceFidoRegistrationOnFirstLogon = AllowLogonWithoutCredential && ForceFidoRegistrationOnFirstLogon;
                define.RequirePasswordEveryTime = RequirePasswordEveryTime;
                define.AllowNonUvKeys = AllowNonUvKeys;
                // 設定ファイルの保存はサービス経由で行う
                StandaloneSettingDefine.SaveViaService(define);
            }
            catch (Exception ex)
            {
                // After a failed settings save the method returns, so this call does not touch the
                // registry and the raw exception message becomes the status.
                logger.Error("Checkbox settings auto-save failed.", ex);
                StatusMessage = ex.Message;
                return;
            }

            // logonUIへの反映（CPのレジストリ設定）
            try
            {
                // Runs only after the settings save succeeded. If Apply throws,
                // SetUninstallProtected is skipped and the registry failure message is shown,
                // while the settings file keeps the new values.
                CpRegistryManager.Apply(IsCpEnabled, IsSecureModeEnabled);
                // アンインストール保護フラグをレジストリに書く
                CpRegistryManager.SetUninstallProtected(IsUninstallProtected);
                StatusMessage = AdminStrings.SysMsgSaved;
                logger.Info("Checkbox settings auto-save completed.");
            }
            catch (Exception ex)
            {
                logger.Error("Registry operation failed. Please run with administrator privileges.", ex);
                StatusMessage = AdminStrings.SysMsgRegistryUpdateFailed;
            }
        }

        /// <summary>
        /// 現在の構成(認証デバイス情報・管理者認証設定・システム設定)を
        /// 構成ファイルへ書き出す。
        /// </summary>
        public void ExportConfig(Window owner)
        {
            SaveFileDialog dialog = new SaveFileDialog
            {
                Title = AdminStrings.SysExportDlgTitle,
                FileName = ConfigBundleExporter.GetDefaultFileName(),
                Filter = AdminStrings.SysFileFilter,
                DefaultExt = ".fidocfg.json",
                AddExtension = true
            };
            // Cancelling or closing the dialog yields false or null. Both end the export with no
            // status change and no event log entry.
            if (dialog.ShowDialog(owner) != true)
            {
                return;
            }

            // Taken before the try, so the success and failure event entries name the same user.
            // It is empty when the lookup fails.
            string exportedBy = GetCurrentUserName();
            try
            {
                // Build gathers the current configuration and WriteToFile stores it at the chosen
                // path. An exception from either goes to the catch, so the success event is never
                // written in that case.
                ConfigBundle bundle = ConfigBundleExporter.Build();
                ConfigBundleExporter.WriteToFile(bundle, dialog.FileName);

                // Each count falls back to 0 when any link in the chain is null. For example, a
                // bundle whose Payload has no MasterCredential reports 0 master devices.
                int userCount = bundle.Payload?.UserCredentials?.Count ?? 0;
                int adminDevices = bundle.Payload?.AdminCredential?.Devices?.Count ?? 0;
                int masterDevices = bundle.Payload?.MasterCredential?.Devices?.Count ?? 0;

                NorteRelEventLogger.WriteConfigExportSucceeded(exportedBy, dialog.FileName, userCount, adminDevices, masterDevices);
                StatusMessage = string.Format(AdminStrings.SysMsgExportDone, userCount, adminDevices, masterDevices);
                logger.Info($"Settings export completed. Path={dialog.FileName}, Users={userCount}, AdminDevices={adminDevices}, MasterDevices={masterDevices}");

                // The summary dialog is shown inside the try, only after the file, the event
                // entry, the status and the log line are all written.
                MessageBox.Show(
                    owner,
                    string.Format(AdminStrings.SysDlgExportDoneBody,
                        dialog.FileName, userCount, adminDevices, masterDevices),
                    AdminStrings.SysDlgExportDoneTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                logger.Error("Settings export failed", ex);
                NorteRelEventLogger.WriteConfigExportFailed(exportedBy, dialog.FileName, ex.Message);
                StatusMessage = string.Format(AdminStrings.SysMsgExportFailed, ex.Message);

                MessageBox.Show(
                    owner,
                    string.Format(AdminStrings.SysDlgExportFailedBody, ex.Message),
                    AdminStrings.SysDlgExportFailedTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 構成ファイルを読み込み、確認ダイアログで同意を得た後に反映する。
        /// </summary>
        public void ImportConfig(Window owner)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = AdminStrings.SysImportDlgTitle,
                Filter = AdminStrings.SysFileFilter,
                Multiselect = false
            };
            if (dialog.ShowDialog(owner) != true)
            {
                return;
            }

            // Taken once, before any step that can fail, so every failure and success event below
            // names the same user.
            string importedBy = GetCurrentUserName();

            ImportPreview preview;
            try
            {
                // A read can fail in two ways: LoadPreview throws, which is handled in this catch,
                // or it returns a preview carrying LoadError, which is handled below. Both log a
                // failure event and stop before anything is applied.
                preview = ConfigBundleImporter.LoadPreview(dialog.FileName);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to load settings import preview", ex);
                NorteRelEventLogger.WriteConfigImportFailed(importedBy, dialog.FileName, ex.Message);
                MessageBox.Show(
                    owner,
                    string.Format(AdminStrings.SysDlgImportFailedReadBody, ex.Message),
                    AdminStrings.SysDlgImportErrorTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // Any non-empty LoadError aborts the import. The dialog text comes from
            // LocalizeImportLoadError, while the event log and log4net record the raw LoadError.
            if (!string.IsNullOrEmpty(preview.LoadError))
            {
                logger.Warn($"Settings import aborted: {preview.LoadError}");
                NorteRelEventLogger.WriteConfigImportFailed(importedBy, dialog.FileName, preview.LoadError);
                MessageBox.Show(
                    owner,
                    LocalizeImportLoadError(preview),
                    AdminStrings.SysDlgImportErrorTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // Nothing is changed until the user confirms the preview. Declining only sets the
            // cancel status.
            if (!ConfigImportPreviewDialog.ShowFor(owner, preview))
            {
                StatusMessage = AdminStrings.SysMsgImportCanceled;
                return;
            }

            try
            {
                // Apply reports ordinary failures through Success and ErrorMessage. Anything it
                // throws is handled by the outer catch, which uses a separate exception message.
                ImportResult result = ConfigBundleImporter.Apply(preview);

                if (result.Success)
                {
                    NorteRelEventLogger.WriteConfigImportSucceeded(
                        importedBy,
                        dialog.FileName,
                        result.ImportedUsers.Count,
                        result.SkippedUsers.Count,
                        result.AdminDeviceCount,
                        result.MasterDeviceCount);

                    StatusMessage = string.Format(AdminStrings.SysMsgImportDone,
                        result.ImportedUsers.Count, result.SkippedUsers.Count,
                        result.AdminDeviceCount, result.MasterDeviceCount);

                    // 反映した値を画面にも出す(保存された設定から取り直す)
                    Load();
                    // Called after Load, so the checkboxes already show the imported settings
                    // while the summary is open. Load runs with _isLoading set, so refreshing them
                    // does not write the settings back.
                    ShowImportSummary(owner, result);
                }
                else
                {
                    NorteRelEventLogger.WriteConfigImportFailed(importedBy, dialog.FileName, result.ErrorMessage);
                    StatusMessage = string.Format(AdminStrings.SysMsgImportFailed, result.ErrorMessage);
                    MessageBox.Show(
                        owner,
                        string.Format(AdminStrings.SysDlgImportFailedBody, result.ErrorMessage),
                        AdminStrings.SysDlgImportErrorTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                logger.Error("An exception occurred during settings import", ex);
                NorteRelEventLogger.WriteConfigImportFailed(importedBy, dialog.FileName, ex.Message);
                StatusMessage = string.Format(AdminStrings.SysMsgImportException, ex.Message);
                MessageBox.Show(
                    owner,
                    string.Format(AdminStrings.SysDlgImportExceptionBody, ex.Message),
                    AdminStrings.SysDlgImportErrorTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>構成ファイルの読み込み・検証エラーを表示用メッセージへ変換する</summary>
        private static string LocalizeImportLoadError(ImportPreview preview)
        {
            // Known kinds map to localized texts, and the file-read and version texts include
            // LoadErrorDetail. Any other kind falls back to the unlocalized LoadError.
            switch (preview.LoadErrorKind)
            {
                case ImportLoadErrorKind.FileReadFailed:
                    return string.Format(AdminStrings.SysImportErrFileRead, preview.LoadErrorDetail);
                case ImportLoadErrorKind.EmptyOrInvalid:
                    return AdminStrings.SysImportErrEmptyOrInvalid;
                case ImportLoadErrorKind.UnsupportedVersion:
                    return string.Format(AdminStrings.SysImportErrUnsupportedVersion, preview.LoadErrorDetail);
                case ImportLoadErrorKind.PayloadMissing:
                    return AdminStrings.SysImportErrPayloadMissing;
                case ImportLoadErrorKind.HmacMissing:
                    return AdminStrings.SysImportErrHmacMissing;
                case ImportLoadErrorKind.HmacInvalid:
                    return AdminStrings.SysImportErrHmacInvalid;
                default:
                    return preview.LoadError;
            }
        }

        /// <summary>取り込み結果の詳細サマリをダイアログ表示する</summary>
        private static void ShowImportSummary(Window owner, ImportResult result)
        {
            // The four count lines are always present. After them come optional blocks for the
            // backup path, the skipped users with one indented reason each, and the three
            // forced-off or failure flags, each block preceded by a blank line.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(AdminStrings.SysImportSummaryHeader);
            sb.AppendLine();
            sb.AppendLine(string.Format(AdminStrings.SysImportSummaryImported, result.ImportedUsers.Count));
            sb.AppendLine(string.Format(AdminStrings.SysImportSummarySkipped, result.SkippedUsers.Count));
            sb.AppendLine(string.Format(AdminStrings.SysImportSummaryAdmin, result.AdminDeviceCount));
            sb.AppendLine(string.Format(AdminStrings.SysImportSummaryMaster, result.MasterDeviceCount));

            if (!string.IsNullOrEmpty(result.SettingsBackupPath))
            {
                sb.AppendLine();
                sb.AppendLine(AdminStrings.SysImportSummaryBackup);
                sb.AppendLine(result.SettingsBackupPath);
            }

            if (result.SkippedUsers.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine(AdminStrings.SysImportSummarySkipReason);
                foreach (string detail in result.SkippedUsers)
                {
                    sb.AppendLine("  " + detail);
                }
            }

            if (result.FidoSettingsForcedOff)
            {
                sb.AppendLine();
                sb.AppendLine(AdminStrings.SysImportSummaryFidoForcedOff);
            }
            if (result.AdminAuthSettingForcedOff)
            {
                sb.AppendLine();
                sb.AppendLine(AdminStrings.SysImportSummaryAdminForcedOff);
            }
            if (result.CpRegistryUpdateFailed)
            {
                sb.AppendLine();
                sb.AppendLine(AdminStrings.SysImportSummaryCpRegistryFailed);
            }

            MessageBox.Show(
                owner,
                sb.ToString().TrimEnd(),
                AdminStrings.SysDlgImportSummaryTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>現在のWindowsユーザー名(失敗時は空文字)</summary>
        private static string GetCurrentUserName()
        {
            try
            {
                // Passes the account SID and name, each read null-tolerantly. A null result from
                // the helper and any exception both give an empty string, so this lookup never
                // throws into export or import.
                System.Security.Principal.WindowsIdentity identity =
                    System.Security.Principal.WindowsIdentity.GetCurrent();
                return AzureAdIdentityHelper.FormatListDisplayName(
                    identity?.User?.Value,
                    identity?.Name) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
