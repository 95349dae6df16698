/*
 * Backs an about screen: it exposes fixed product text plus the version read at construction, and
 * it drives support bundle collection. CollectSupportBundle asks for a save path and hands it to
 * SupportBundleService.Collect. It then records the outcome in the log and the event log, and
 * reports it through StatusMessage and a message box. IsBusy is the shared state that blocks a
 * second run while one is in progress, and CanCollect mirrors its inverse for binding.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Windows;
using log4net;
using Microsoft.Win32;
using Misaria.Norterel.FidoStandalone.Administrate.Properties;
using Misaria.Norterel.FidoStandalone.Administrate.Services;
using Misaria.Norterel.FidoStandalone.Common.Define;
using Misaria.Norterel.FidoStandalone.Common.Environment;
using Misaria.Norterel.FidoStandalone.Common.Logging;

namespace Misaria.Norterel.FidoStandalone.Administrate.ViewModels
{
    public class AboutViewModel : ViewModelBase
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(AboutViewModel));

        private bool _isBusy;
        private string _statusMessage;

        public string ProductName { get; } = "NorteRel® FIDO Logon Standalone";
        public string Version { get; }
        public string Copyright { get; } = "© 2026 MISARIA Co.,Ltd";
        public string SupportUrl { get; } = "https://www.vendor.example/";

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                // CanCollect is computed from IsBusy and has no field of its own, so its change
                // notice must be raised here or bound controls would keep their old enabled state.
                SetProperty(ref _isBusy, value);
                OnPropertyChanged(nameof(CanCollect));
            }
        }

        public bool CanCollect => !IsBusy;

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public AboutViewModel()
        {
            Version = ProductInfoDefine.ProductVersion;
        }

        /// <summary>
        /// 情報収集パッケージを生成する。SaveFileDialog → 収集 → 結果ダイアログ。
        /// </summary>
        public void CollectSupportBundle(Window owner)
        {
            // This re-entry guard makes a second call during a running collection return without
            // showing a dialog.
            if (IsBusy)
                return;

            var dlg = new SaveFileDialog
            {
                Title = AdminStrings.AboutDlgSaveTitle,
                FileName = SupportBundleService.GetDefaultFileName(),
                Filter = AdminStrings.AboutZipFilter,
                DefaultExt = ".zip",
                AddExtension = true,
                OverwritePrompt = true,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            };

            // Cancelling the dialog (false) and closing it (null) both end the call before any
            // state changes.
            if (dlg.ShowDialog(owner) != true)
                return;

            // The user name is read before IsBusy is set and is reused for both the success and
            // the failure event log entries.
            string userName = GetCurrentUserName();
            IsBusy = true;
            StatusMessage = AdminStrings.AboutMsgCollecting;

            logger.Info("Support bundle collection starting. Path=" + dlg.FileName);
            // Any exception thrown inside this block, whether from collection, event logging or
            // the success dialog, is reported through the failure path below.
            try
            {
                var result = SupportBundleService.Collect(dlg.FileName);
                NorteRelEventLogger.WriteSupportBundleSucceeded(userName, result.OutputPath, result.FileCount, result.ArchiveBytes, result.Errors.Count);
                StatusMessage = string.Format(AdminStrings.AboutMsgCollected, result.FileCount, FormatBytes(result.ArchiveBytes));
                logger.Info(string.Format("Support bundle collection completed. Files={0}, Bytes={1}, Errors={2}",
                    result.FileCount, result.ArchiveBytes, result.Errors.Count));

                string msg = string.Format(AdminStrings.AboutDlgCollectedBody,
                    result.OutputPath,
                    result.FileCount,
                    FormatBytes(result.ArchiveBytes));
                // The error count line is appended only when some files failed, while the warning
                // text is appended on every success.
                if (result.Errors.Count > 0)
                    msg += string.Format(AdminStrings.AboutDlgCollectedErrorLine, result.Errors.Count);
                msg += AdminStrings.AboutDlgCollectedWarning;

                MessageBox.Show(owner, msg, AdminStrings.AboutDlgCollectedTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                logger.Error("Support bundle collection failed", ex);
                NorteRelEventLogger.WriteSupportBundleFailed(userName, dlg.FileName, ex.GetType().Name + " - " + ex.Message);
                StatusMessage = string.Format(AdminStrings.AboutMsgCollectFailed, ex.Message);
                MessageBox.Show(owner,
                    string.Format(AdminStrings.AboutDlgCollectFailedBody, ex.Message),
                    AdminStrings.AboutDlgCollectFailedTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // This runs on both paths, so the collect action becomes available again after
                // either success or failure.
                IsBusy = false;
            }
        }

        private static string GetCurrentUserName()
        {
            // Any failure while reading the identity, or a null display name from the helper,
            // yields an empty string, so this method never throws.
            try
            {
                var id = WindowsIdentity.GetCurrent();
                return AzureAdIdentityHelper.FormatListDisplayName(id?.User?.Value, id?.Name) ?? String.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string FormatBytes(long bytes)
        {
            // Thresholds use 1024-based units. For example, 1023 gives "1023 B", 1536 gives "1.5
            // KB", and 3145728 gives "3.00 MB".
            if (bytes < 1024) return string.Format("{0} B", bytes);
            if (bytes < 1024 * 1024) return string.Format("{0:F1} KB", bytes / 1024.0);
            return string.Format("{0:F2} MB", bytes / (1024.0 * 1024.0));
        }
    }
}
