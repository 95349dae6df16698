/*
 * Shows this machine's license state and lets an administrator import a license file, copy the
 * machine code, or save it as a CSV line. Load checks the installed license with LicenseValidator,
 * keeps the outcome in _result and reads the machine code. RefreshDisplay then turns _result into
 * the bound texts, brush, warning visibility and IsOperational. Import checks the chosen file
 * before copying it to the standard license path, writes an event log entry, and calls Load so the
 * view reflects the newly installed file. A culture change re-runs RefreshDisplay on the stored
 * result, so the texts switch language without validating again.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Media;
using log4net;
using Misaria.Norterel.FidoStandalone.Administrate.Helpers;
using Misaria.Norterel.FidoStandalone.Administrate.Localization;
using Misaria.Norterel.FidoStandalone.Administrate.Properties;
using Misaria.Norterel.FidoStandalone.Common.Define;
using Misaria.Norterel.FidoStandalone.Common.Environment;
using Misaria.Norterel.FidoStandalone.Common.License;
using Misaria.Norterel.FidoStandalone.Common.Logging;

namespace Misaria.Norterel.FidoStandalone.Administrate.ViewModels
{
    /// <summary>
    /// ライセンス情報タブの ViewModel。
    /// 現在のライセンス状態の表示と、ライセンスファイルの取り込みを担当する。
    /// </summary>
    public class LicenseViewModel : ViewModelBase
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(LicenseViewModel));

        /// <summary>
        /// Starts as NotConfigured so that RefreshDisplay, if a culture change triggers it before
        /// Load, still has a result to show: the not-configured state.
        /// </summary>
        private LicenseCheckResult _result = new LicenseCheckResult(LicenseStatus.NotConfigured);

        private string _statusText;
        private Brush _statusBrush;
        private string _licenseId;
        private string _customerName;
        private string _licenseCount;
        private string _expiresAt;
        private string _daysRemainingText;
        /// <summary>
        /// Collapsed only until the first RefreshDisplay, which sets it in every branch.
        /// </summary>
        private Visibility _warningVisibility = Visibility.Collapsed;
        private string _warningMessage;
        private string _importStatusMessage;
        private bool _isOperational;
        private string _machineCodeText;
        private bool _isMachineCodeAvailable;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public LicenseViewModel()
        {
            // カルチャ切替を受けて表示中の文言を再生成する。
            LocalizationManager.Instance.PropertyChanged += OnLocalizationChanged;
        }

        /// <summary>
        /// カルチャ切替に追従して表示中の文言を再生成するハンドラ。
        /// </summary>
        /// <param name="sender">イベント発火元</param>
        /// <param name="e">イベント引数</param>
        private void OnLocalizationChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // LocalizationManager may notify about other properties; only a culture change needs
            // the texts rebuilt.
            if (e.PropertyName != nameof(LocalizationManager.CurrentCulture))
            {
                return;
            }

            // 機器コード取得不可の固定文言が旧言語のまま残らないよう入れ替える
            if (!IsMachineCodeAvailable)
            {
                // When the code was read, MachineCodeText holds the code itself, which does not
                // depend on language, so it is left as is.
                MachineCodeText = AdminStrings.MachineCodeUnavailableText;
            }

            // Re-formats from the stored _result without calling the validator, so the status
            // shown stays the one from the last Load.
            RefreshDisplay();
        }

        /// <summary>
        /// ライセンス状態の文言
        /// </summary>
        public string StatusText
        {
            get { return _statusText; }
            private set { SetProperty(ref _statusText, value); }
        }

        /// <summary>
        /// ライセンス状態の表示色ブラシ
        /// </summary>
        public Brush StatusBrush
        {
            get { return _statusBrush; }
            private set { SetProperty(ref _statusBrush, value); }
        }

        /// <summary>
        /// ライセンスID
        /// </summary>
        public string LicenseId
        {
            get { return _licenseId; }
            private set { SetProperty(ref _licenseId, value); }
        }

        /// <summary>
        /// 発行先名
        /// </summary>
        public string CustomerName
        {
            get { return _customerName; }
            private set { SetProperty(ref _customerName, value); }
        }

        /// <summary>
        /// ライセンス利用台数
        /// </summary>
        public string LicenseCount
        {
            get { return _licenseCount; }
            private set { SetProperty(ref _licenseCount, value); }
        }

        /// <summary>
        /// 有効期限
        /// </summary>
        public string ExpiresAt
        {
            get { return _expiresAt; }
            private set { SetProperty(ref _expiresAt, value); }
        }

        /// <summary>
        /// 残り日数の表示文言
        /// </summary>
        public string DaysRemainingText
        {
            get { return _daysRemainingText; }
            private set { SetProperty(ref _daysRemainingText, value); }
        }

        /// <summary>
        /// 警告メッセージ欄の表示可否
        /// </summary>
        public Visibility WarningVisibility
        {
            get { return _warningVisibility; }
            private set { SetProperty(ref _warningVisibility, value); }
        }

        /// <summary>
        /// 警告メッセージ本文
        /// </summary>
        public string WarningMessage
        {
            get { return _warningMessage; }
            private set { SetProperty(ref _warningMessage, value); }
        }

        /// <summary>
        /// 取り込み結果のメッセージ
        /// </summary>
        public string ImportStatusMessage
        {
            get { return _importStatusMessage; }
            set { SetProperty(ref _importStatusMessage, value); }
        }

        /// <summary>
        /// 機能が動作する状態かどうか
        /// </summary>
        public bool IsOperational
        {
            get { return _isOperational; }
            private set { SetProperty(ref _isOperational, value); }
        }

        /// <summary>
        /// この機器の機器コード（取得不可時は案内文言）
        /// </summary>
        public string MachineCodeText
        {
            get { return _machineCodeText; }
            private set { SetProperty(ref _machineCodeText, value); }
        }

        /// <summary>
        /// 機器コードを取得できているかどうか（コピーボタンの有効化に使う）
        /// </summary>
        public bool IsMachineCodeAvailable
        {
            get { return _isMachineCodeAvailable; }
            private set { SetProperty(ref _isMachineCodeAvailable, value); }
        }

        /// <summary>
        /// ライセンス情報の読み込みを行う
        /// </summary>
        public void Load()
        {
            logger.Info("License information load starting");
            // Check with no argument validates the installed license; its result replaces _result
            // and is what RefreshDisplay renders.
            _result = LicenseValidator.Check();
            // With no parsed license the LicenseId is logged as "none" instead of failing on a
            // null License.
            logger.Info($"License status={_result.Status}, LicenseId={_result.License?.LicenseId ?? "none"}, DaysRemaining={_result.DaysRemaining}");

            // 機器コードは検証結果に依らず常に表示する（取得不可時は案内文言）
            string machineCode = MachineCodeProvider.GetMachineCode();
            // A null code from the provider is the only sign that it is unavailable; this flag
            // drives the copy button and the culture handler's choice of text.
            IsMachineCodeAvailable = machineCode != null;
            MachineCodeText = machineCode ?? AdminStrings.MachineCodeUnavailableText;

            // Runs after the machine code fields are set; the MachineMismatch branch reads the
            // machine code again by itself.
            RefreshDisplay();
        }

        /// <summary>
        /// 指定されたファイルをライセンスファイルとして取り込む
        /// </summary>
        /// <param name="filePath">取り込むファイルのパス</param>
        public void Import(string filePath)
        {
            logger.Info($"License import starting. FilePath={filePath}");

            // 新しい結果を得られなかった場合に古い結果で表示され続けないよう、先頭でリセットする
            ImportStatusMessage = string.Empty;

            // 取り込んだユーザー名は取り込み判定より前に確保する。
            string userName = GetCurrentUserName();

            // The candidate file is validated where it lies, before any copy, so a rejected file
            // leaves the installed license untouched.
            var result = LicenseValidator.Check(filePath);
            logger.Info($"License verification result={result.Status}");
            // Valid, ExpiringSoon and TemporaryValid are not listed, so they fall through to the copy
            // below and are imported.
            switch (result.Status)
            {
                // A missing file only sets a message; unlike the other rejections below, it writes
                // no import-failed event.
                case LicenseStatus.NotConfigured:
                    logger.Warn("License import: file not found");
                    ImportStatusMessage = AdminStrings.LicenseMsgFileNotFound;
                    return;
                case LicenseStatus.Invalid:
                    logger.Warn("License import: invalid file (signature verification failed or format error)");
                    ImportStatusMessage = AdminStrings.LicenseMsgInvalid;
                    NorteRelEventLogger.WriteLicenseImportFailed(userName, result.GetEventReasonText());
                    return;
                case LicenseStatus.Expired:
                    logger.Warn($"License import: rejected because the file is expired. ExpiresAt={result.License?.ExpiresAt}");
                    ImportStatusMessage = AdminStrings.LicenseMsgExpiredImport;
                    NorteRelEventLogger.WriteLicenseImportFailed(userName, result.GetEventReasonText());
                    return;
                case LicenseStatus.MachineMismatch:
                    logger.Warn($"License import: rejected because the device does not match. MachineCodeUnavailable={result.MachineCodeUnavailable}");
                    // If the machine code could not be read, the user sees the unavailable message
                    // instead of a mismatch, since no real comparison was possible.
                    ImportStatusMessage = result.MachineCodeUnavailable ? AdminStrings.LicenseWarnMachineCodeUnavailable : AdminStrings.LicenseMsgMachineMismatchImport;
                    NorteRelEventLogger.WriteLicenseImportFailed(userName, result.GetEventReasonText());
                    return;
                case LicenseStatus.OsTypeMismatch:
                    logger.Warn($"License import: rejected because the OS edition does not match. OsTypeUnavailable={result.OsTypeUnavailable}");
                    // Same pattern as the machine check: an unreadable OS edition gets its own
                    // message rather than a mismatch.
                    ImportStatusMessage = result.OsTypeUnavailable ? AdminStrings.LicenseWarnOsTypeUnavailable : AdminStrings.LicenseMsgOsTypeMismatchImport;
                    NorteRelEventLogger.WriteLicenseImportFailed(userName, result.GetEventReasonText());
                    return;
            }

            try
            {
                string destPath = StandalonePathConst.LicenseFile;
                // Makes sure the destination folder exists; if it already exists, the call does
                // nothing.
                Directory.CreateDirectory(Path.GetDirectoryName(destPath));
                // Copies the file bytes as they are, and overwrite: true replaces any license
                // already installed at destPath.
                File.Copy(filePath, destPath, overwrite: true);
                logger.Info($"License imported. LicenseId={result.License?.LicenseId}");
            }
            catch (Exception ex)
            {
                logger.Error("Failed to copy the license file.", ex);
                // On failure it returns before the success event and Load, so the display keeps
                // showing the previous license.
                ImportStatusMessage = string.Format(AdminStrings.LicenseMsgCopyFailed, ex.Message);
                return;
            }

            // 取り込み成功を記録する
            var license = result.License;
            // When License is null, the counts fall back to 0 and IsTemporary to false, so the
            // event is still written.
            NorteRelEventLogger.WriteLicenseImportSucceeded(userName, license?.LicenseId, license?.GetEventTypeText(), license?.CustomerName, license?.LicenseCount ?? 0, license?.ExpiresAt, license?.MachineCodes.Count ?? 0, license?.IsTemporary ?? false);

            // 表示を更新する
            Load();
            // The preceding Load re-reads the file now at destPath, so the status fields come from
            // the installed copy. The message uses the expiry date of the checked candidate, and
            // Load does not clear it.
            ImportStatusMessage = string.Format(AdminStrings.LicenseMsgImported, result.License?.ExpiresAt);
        }

        /// <summary>
        /// 機器コードをクリップボードにコピーする
        /// </summary>
        public void CopyMachineCode()
        {
            // Reads the code fresh rather than using MachineCodeText, so the fallback text is
            // never copied. On null it returns silently and the message is unchanged.
            string machineCode = MachineCodeProvider.GetMachineCode();
            if (machineCode == null)
            {
                return;
            }

            try
            {
                ClipboardHelper.SetText(machineCode);
                ImportStatusMessage = AdminStrings.MachineCodeCopiedMsg;
            }
            catch (Exception ex)
            {
                // A clipboard failure is only logged; ImportStatusMessage keeps its previous
                // value.
                logger.Warn("Failed to copy to the clipboard.", ex);
            }
        }

        /// <summary>
        /// 機器コードを1行CSVでファイルへ保存する
        /// </summary>
        /// <param name="filePath">保存先ファイルのパス</param>
        public void ExportMachineCodeCsv(string filePath)
        {
            string machineCode = MachineCodeProvider.GetMachineCode();
            if (machineCode == null)
            {
                return;
            }

            try
            {
                // An unknown OS edition is written as "unknown", so the line always has three
                // fields.
                string osType = OsEditionProvider.GetOsType() ?? "unknown";
                // For example, machine name PC01, code ABC and OS type X give "PC01,ABC,X\r\n".
                // The fields are joined with no quoting.
                string line = Environment.MachineName + "," + machineCode + "," + osType + "\r\n";
                // UTF8Encoding(false) writes no byte order mark; any existing file at the path is
                // replaced.
                File.WriteAllText(filePath, line, new UTF8Encoding(false));
                logger.Info($"Machine code CSV saved. FilePath={filePath}");
                ImportStatusMessage = string.Format(AdminStrings.MachineCodeCsvSavedMsg, filePath);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to save the machine code CSV.", ex);
                ImportStatusMessage = string.Format(AdminStrings.MachineCodeCsvSaveFailed, ex.Message);
            }
        }

        /// <summary>
        /// 表示中のライセンス状態を再描画する。
        /// </summary>
        private void RefreshDisplay()
        {
            // Each field below falls back to "－" when there is no license, for example when the
            // license file is missing.
            LicenseDefine license = _result.License;

            // ライセンスファイルが無い等でライセンス情報が得られない場合は未設定を意味する値にする
            LicenseId = license?.LicenseId ?? "－";
            CustomerName = license?.CustomerName ?? "－";
            // The count goes through a localized template, so it is built only when a license
            // exists.
            LicenseCount = license != null ? string.Format(AdminStrings.LicenseCountValue, license.LicenseCount) : "－";
            ExpiresAt = license?.ExpiresAt ?? "－";

            // Every branch sets all five display properties, so nothing from a previous status
            // remains on screen.
            switch (_result.Status)
            {
                case LicenseStatus.Valid:
                    StatusText = AdminStrings.LicenseStatusValid;
                    StatusBrush = Brushes.Green;
                    WarningVisibility = Visibility.Collapsed;
                    WarningMessage = null;
                    // Only Valid hides the warning area, and it clears the message so no stale
                    // warning text is kept.
                    DaysRemainingText = string.Format(AdminStrings.LicenseDaysRemainingValue, _result.DaysRemaining);
                    break;
                case LicenseStatus.ExpiringSoon:
                    // ExpiringSoon puts the remaining day count in both the status text and the
                    // warning.
                    StatusText = string.Format(AdminStrings.LicenseStatusExpiringSoon, _result.DaysRemaining);
                    StatusBrush = Brushes.DarkOrange;
                    WarningVisibility = Visibility.Visible;
                    WarningMessage = string.Format(AdminStrings.LicenseWarnExpiringSoon, _result.DaysRemaining);
                    DaysRemainingText = string.Format(AdminStrings.LicenseDaysRemainingValue, _result.DaysRemaining);
                    break;
                case LicenseStatus.TemporaryValid:
                    StatusText = string.Format(AdminStrings.LicenseStatusTemporary, _result.DaysRemaining);
                    StatusBrush = Brushes.RoyalBlue;
                    WarningVisibility = Visibility.Visible;
                    // A temporary license warns with its expiry date rather than with the day
                    // count.
                    WarningMessage = string.Format(AdminStrings.LicenseWarnTemporary, license?.ExpiresAt);
                    DaysRemainingText = string.Format(AdminStrings.LicenseDaysRemainingValue, _result.DaysRemaining);
                    break;
                case LicenseStatus.Expired:
                    StatusText = string.Format(AdminStrings.LicenseStatusExpired, license?.ExpiresAt);
                    StatusBrush = Brushes.Red;
                    WarningVisibility = Visibility.Visible;
                    WarningMessage = string.Format(AdminStrings.LicenseWarnExpired, license?.ExpiresAt);
                    // Math.Abs shows a count below zero as a positive number of days, for example
                    // -5 as 5; a positive count is unchanged.
                    DaysRemainingText = string.Format(AdminStrings.LicenseDaysExpiredValue, Math.Abs(_result.DaysRemaining));
                    break;
                case LicenseStatus.MachineMismatch:
                    StatusText = AdminStrings.LicenseStatusMachineMismatch;
                    StatusBrush = Brushes.Red;
                    WarningVisibility = Visibility.Visible;
                    // The mismatch warning includes the current machine code, read again here.
                    // When the code could not be read, the unavailable message is used instead.
                    WarningMessage = _result.MachineCodeUnavailable ? AdminStrings.LicenseWarnMachineCodeUnavailable : string.Format(AdminStrings.LicenseWarnMachineMismatch, MachineCodeProvider.GetMachineCode());
                    // Statuses that are not about time show no day count.
                    DaysRemainingText = "－";
                    break;
                case LicenseStatus.OsTypeMismatch:
                    StatusText = AdminStrings.LicenseStatusOsTypeMismatch;
                    StatusBrush = Brushes.Red;
                    WarningVisibility = Visibility.Visible;
                    WarningMessage = _result.OsTypeUnavailable ? AdminStrings.LicenseWarnOsTypeUnavailable : AdminStrings.LicenseWarnOsTypeMismatch;
                    DaysRemainingText = "－";
                    break;
                case LicenseStatus.Invalid:
                    StatusText = AdminStrings.LicenseStatusInvalid;
                    StatusBrush = Brushes.Red;
                    WarningVisibility = Visibility.Visible;
                    WarningMessage = AdminStrings.LicenseWarnInvalid;
                    DaysRemainingText = "－";
                    break;
                // Any status not listed above, including NotConfigured, is shown as not configured.
                default: // NotConfigured
                    StatusText = AdminStrings.LicenseStatusNotConfigured;
                    StatusBrush = Brushes.Gray;
                    WarningVisibility = Visibility.Visible;
                    WarningMessage = AdminStrings.LicenseWarnNotConfigured;
                    DaysRemainingText = "－";
                    break;
            }

            // IsOperational is taken straight from the result, not from this switch; MainViewModel
            // watches this property to enable tabs.
            IsOperational = _result.IsOperational;
        }

        /// <summary>
        /// 現在のユーザー名を取得する
        /// </summary>
        private static string GetCurrentUserName()
        {
            try
            {
                // User and Name are read with null checks, and any exception below returns null.
                // Import then goes on and passes the null user name to the event logger.
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                return AzureAdIdentityHelper.FormatListDisplayName(
                    identity?.User?.Value,
                    identity?.Name);
            }
            catch
            {
                return null;
            }
        }
    }
}
