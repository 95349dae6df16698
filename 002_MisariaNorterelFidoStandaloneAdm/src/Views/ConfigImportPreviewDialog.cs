/*
 * Shows a modal preview of a configuration bundle before it is restored, comparing incoming values
 * with the current machine state. ShowFor creates the window with its owner set and returns true
 * only when the apply button closes it. All UI is filled once from the Loaded event: the header,
 * the credential summaries, a settings comparison grid and a user mapping grid. Each user row's
 * Skip change reruns the no-user warning. Applying writes every row's Skip back onto its
 * UserMappingItem, so the caller reads the choices through the same ImportPreview.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using MahApps.Metro.Controls;
using Misaria.Norterel.FidoStandalone.Administrate.Properties;
using Misaria.Norterel.FidoStandalone.Common.Define;
using Misaria.Norterel.FidoStandalone.Common.Export;

namespace Misaria.Norterel.FidoStandalone.Administrate.Views
{
    public partial class ConfigImportPreviewDialog : MetroWindow
    {
        public ImportPreview Preview { get; }

        public ObservableCollection<UserRow> UserRows { get; } =
            new ObservableCollection<UserRow>();

        /// <summary>
        /// The constructor is private, so callers go through ShowFor.
        /// </summary>
        private ConfigImportPreviewDialog(ImportPreview preview)
        {
            InitializeComponent();
            Preview = preview;
            // This caps the window at the desktop work area height so a long user list cannot push
            // it past the screen.
            MaxHeight = SystemParameters.WorkArea.Height;

            // MetroWindow の Owner 設定タイミングで Loaded ハンドラが
            // 取りこぼされる場合があるため、コードビハインドから確実に登録する
            Loaded += (s, e) => PopulateUi();
        }

        /// <summary>
        /// プレビューダイアログを表示し、ユーザーが「復元を適用」を押下した場合は true を返す。
        /// </summary>
        public static bool ShowFor(Window owner, ImportPreview preview)
        {
            var dlg = new ConfigImportPreviewDialog(preview)
            {
                Owner = owner,
            };
            // ShowDialog returns null or false when the window is closed without
            // ApplyButton_Click, and both map to false.
            return dlg.ShowDialog() == true;
        }

        private void PopulateUi()
        {
            // ヘッダ
            SourceMachineText.Text = Preview.Bundle?.ExportedFrom?.MachineName ?? AdminStrings.ImportUnknown;
            // ExportedAt may be UTC, so it is converted to local time before formatting; a
            // missing bundle shows the unknown text.
            SourceDateText.Text = Preview.Bundle?.ExportedAt == null
                ? AdminStrings.ImportUnknown
                : Preview.Bundle.ExportedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            SourceVersionText.Text = Preview.Bundle?.ExportedFrom?.ProductVersion ?? AdminStrings.ImportUnknown;

            // 管理者クレデンシャル要約
            if (Preview.Bundle?.Payload?.AdminCredential == null)
            {
                AdminSummaryText.Text = AdminStrings.ImportAdminNone;
            }
            else
            {
                string mode = Preview.AdminCredentialOverwrite ? AdminStrings.ImportOverwrite : AdminStrings.ImportNewReg;
                AdminSummaryText.Text = string.Format(
                    AdminStrings.ImportAdminSummary,
                    Preview.AdminCredentialDeviceCount,
                    mode);
            }

            // There are three outcomes: no master credential in the payload, one present with zero
            // devices, or a device count shown with the overwrite or new-registration mode.
            if (Preview.Bundle?.Payload?.MasterCredential == null)
            {
                MasterSummaryText.Text = AdminStrings.ImportMasterNone;
            }
            else if (Preview.MasterCredentialDeviceCount == 0)
            {
                // FidoReg 中断で Devices = [] のまま保存された稀なケース
                MasterSummaryText.Text = AdminStrings.ImportMasterZero;
            }
            else
            {
                string mode = Preview.MasterCredentialOverwrite ? AdminStrings.ImportOverwrite : AdminStrings.ImportNewReg;
                MasterSummaryText.Text = string.Format(
                    AdminStrings.ImportMasterSummary,
                    Preview.MasterCredentialDeviceCount,
                    mode);
            }

            // 動作設定
            PopulateSettings();

            // ユーザー対応表
            foreach (var item in Preview.UserMappings)
            {
                UserRows.Add(new UserRow(item));
                // 除外切替時に警告表示を再評価
                UserRows.Last().PropertyChanged += (_, __) => UpdateZeroUserWarning();
            }
            // The grid binds to the same collection that ApplyButton_Click later reads.
            UserGrid.ItemsSource = UserRows;

            // 全員除外で FIDO 認証が不可能になる場合は警告
            UpdateZeroUserWarning();

            // 管理者認証必須で全デバイス喪失が確定する場合は警告
            UpdateZeroAdminWarning();
        }

        private void PopulateSettings()
        {
            var current = Preview.CurrentSettings;
            var inc = Preview.Settings;

            // Without incoming settings, the whole settings section is hidden and no rows are
            // built.
            if (inc == null)
            {
                SettingsGroup.Visibility = Visibility.Collapsed;
                return;
            }

            var rows = new ObservableCollection<SettingRow>();
            // A missing current settings object makes every current column read as off. For
            // example, current IsCpEnabled true and incoming false gives a row showing on then
            // off, with IsChanged true.
            AddBoolRow(rows, AdminStrings.SysCpEnableToggle, current?.IsCpEnabled ?? false, inc.IsCpEnabled);
            AddBoolRow(rows, AdminStrings.SysSecureModeToggle, current?.IsSecureModeEnabled ?? false, inc.IsSecureModeEnabled);
            AddBoolRow(rows, AdminStrings.SysRemoveLockToggle, current?.IsRemoveLockEnabled ?? false, inc.IsRemoveLockEnabled);
            AddBoolRow(rows, AdminStrings.SysUninstallProtectToggle, current?.IsUninstallProtected ?? false, inc.IsUninstallProtected);
            // This setting is stored as a string mode; only Allowed, compared
            // case-insensitively, counts as on, and null or any other value counts as off.
            AddBoolRow(
                rows,
                AdminStrings.SysAllowLogonWithoutCredentialToggle,
                IsAllowWithoutCredential(current?.AllowLogonWithoutCredential),
                IsAllowWithoutCredential(inc.AllowLogonWithoutCredential));
            AddBoolRow(rows, AdminStrings.SysForceFidoRegToggle, current?.ForceFidoRegistrationOnFirstLogon ?? false, inc.ForceFidoRegistrationOnFirstLogon);
            AddBoolRow(rows, AdminStrings.SysRequirePasswordEveryTimeToggle, current?.RequirePasswordEveryTime ?? false, inc.RequirePasswordEveryTime);
            AddBoolRow(rows, AdminStrings.SysAllowNonUvKeysToggle, current?.AllowNonUvKeys ?? false, inc.AllowNonUvKeys);

            SettingsGrid.ItemsSource = rows;
        }

        /// <summary>
        /// Both columns use the same on and off texts, so only the two bool values decide
        /// IsChanged.
        /// </summary>
        private static void AddBoolRow(ObservableCollection<SettingRow> rows, string label, bool current, bool next)
        {
            rows.Add(new SettingRow
            {
                Label = label,
                CurrentText = current ? AdminStrings.ImportSettingOn : AdminStrings.ImportSettingOff,
                NewText = next ? AdminStrings.ImportSettingOn : AdminStrings.ImportSettingOff,
                IsChanged = current != next
            });
        }

        private static bool IsAllowWithoutCredential(string value)
        {
            return string.Equals(
                value,
                AllowLogonWithoutCredentialMode.Allowed.ToString(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 除外切替の結果、復元後に FIDO 認証できるユーザーもマスターキーも残らない場合に警告する。
        /// </summary>
        private void UpdateZeroUserWarning()
        {
            // For example, one New row with Skip true plus one Unresolved row gives anyMapped
            // false. With no existing user credentials and no master key after import, the warning
            // then appears.
            bool anyMapped = UserRows.Any(r => r.Source.Status != UserMappingStatus.Unresolved && !r.Skip);

            // Skip=true は除外を意味するが、Unresolved のまま残しているユーザー（移行後 Windows 側に存在しない）も
            // 取り込まれないので実質除外と同等にカウントする
            bool willBeZero = !anyMapped
                              && Preview.ExistingUserCredentialCount == 0
                              && !WillHaveMasterKeyAfterImport();
            ZeroUserWarningText.Visibility = willBeZero ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// 復元適用後にマスターキー（HasExistingMasterCredential）が残るかを推定する。
        /// ファイル側に masterCredential が入っていれば登録件数の中身次第、入っていなければ既存の状態を引き継ぐ。
        /// </summary>
        private bool WillHaveMasterKeyAfterImport()
        {
            // For example, a bundle whose master credential lists zero devices returns false even
            // when the machine already has a master key. The existing state is consulted only when
            // the payload has no master credential.
            if (Preview.Bundle?.Payload?.MasterCredential != null)
            {
                return Preview.MasterCredentialDeviceCount > 0;
            }
            return Preview.HasExistingMasterCredential;
        }

        /// <summary>
        /// 復元適用後にローカル管理者クレデンシャルが残らず、かつ
        /// 「管理者認証を必須とする」が ON のままになる場合に警告する。
        /// </summary>
        private void UpdateZeroAdminWarning()
        {
            // Admin credentials remain if the payload lists at least one device or one already
            // exists; a missing credential or device list counts as zero.
            bool willHaveAnyAdminCredential =
                (Preview.Bundle?.Payload?.AdminCredential?.Devices?.Count ?? 0) > 0 ||
                Preview.HasExistingAdminCredential;

            // Only the incoming settings are checked. With no incoming settings, admin
            // authentication counts as not required and no warning is shown.
            bool isAdminAuthRequired = Preview.Settings?.RequireAdminAuth == true;

            bool willLockSelf = !willHaveAnyAdminCredential && isAdminAuthRequired;
            ZeroAdminWarningText.Visibility = willLockSelf ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // Skip values are copied back only on apply, so closing the dialog any other way
            // leaves the items' Skip values as they were.
            foreach (var row in UserRows)
            {
                row.Source.Skip = row.Skip;
            }
            // ShowFor returns true because DialogResult is set to true here.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Wraps one UserMappingItem for the grid and holds the Skip choice apart from the item
        /// until apply.
        /// </summary>
        public class UserRow : INotifyPropertyChanged
        {
            private bool _skip;

            public UserMappingItem Source { get; }

            public UserRow(UserMappingItem item)
            {
                Source = item;
                // Unresolved users start excluded, and CanToggleSkip is false for them.
                _skip = item.Status == UserMappingStatus.Unresolved;
            }

            public string SourceUserName => Source.SourceUserName;
            public string ResolvedUserName => Source.Status == UserMappingStatus.Unresolved
                ? AdminStrings.ImportUnresolved
                : Source.ResolvedUserName;

            public string StatusText
            {
                get
                {
                    switch (Source.Status)
                    {
                        case UserMappingStatus.New: return AdminStrings.ImportStatusNew;
                        case UserMappingStatus.Overwrite: return AdminStrings.ImportStatusOverwrite;
                        case UserMappingStatus.Unresolved: return AdminStrings.ImportStatusUnresolved;
                        // Statuses other than the three listed show an empty text.
                        default: return string.Empty;
                    }
                }
            }

            public bool CanToggleSkip => Source.Status != UserMappingStatus.Unresolved;

            public bool Skip
            {
                get => _skip;
                set
                {
                    // Setting the same value raises no notice, so the warning is re-evaluated only
                    // on real changes.
                    if (_skip == value) return;
                    _skip = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Skip)));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>
        /// 動作設定セクションの各行モデル。
        /// </summary>
        public class SettingRow
        {
            /// <summary>
            /// This is a plain data row; IsChanged is true when the current and new texts come from
            /// different bool values.
            /// </summary>
            public string Label { get; set; }
            public string CurrentText { get; set; }
            public string NewText { get; set; }
            public bool IsChanged { get; set; }
        }
    }
}
