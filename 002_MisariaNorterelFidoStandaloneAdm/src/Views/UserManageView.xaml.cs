/*
 * Code-behind for user management that forwards actions to the UserManageViewModel in DataContext.
 * The user list loads when the control is loaded and again on refresh. Registering a credential
 * needs a selected user, then follows a register, prompt-for-name and rename chain that uses the
 * owner window's handle. Devices are renamed through a DeviceItem in the button's Tag, and deleted
 * through a credential-id string in the Tag. Recovery codes can be issued, with a confirmation
 * when some already exist, and revoked only when issued; newly issued codes are shown in a dialog
 * together with the machine name.
 */
using Misaria.Norterel.FidoStandalone.Administrate.Properties;
using Misaria.Norterel.FidoStandalone.Administrate.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Misaria.Norterel.FidoStandalone.Administrate.Views
{
    /// <summary>
    /// ユーザー管理画面のコードビハインド
    /// </summary>
    public partial class UserManageView : UserControl
    {
        /// <summary>
        /// The as cast yields null for any other DataContext type; handlers check for this before
        /// acting.
        /// </summary>
        private UserManageViewModel ViewModel => DataContext as UserManageViewModel;

        /// <summary>
        /// 復旧コードの初期発行件数
        /// </summary>
        private const int DefaultRecoveryCodeCount = 10;

        public UserManageView()
        {
            InitializeComponent();

            // ロード時にユーザー一覧を取得する
            Loaded += async (s, e) =>
            {
                // The async lambda behaves like an async void handler, so an exception from
                // LoadUsersAsync is raised on the dispatcher rather than returned.
                if (ViewModel != null)
                    await ViewModel.LoadUsersAsync();
            };
        }

        private async void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            var vm = ViewModel;
            if (vm == null) return;

            // Registration applies to the selected user, so without one only an informational
            // message is shown.
            if (vm.SelectedUser == null)
            {
                MessageBox.Show(AdminStrings.UserDlgSelectUserBody,
                    AdminStrings.UserDlgSelectUserTitle,
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialogOwner = Window.GetWindow(this);
            if (dialogOwner == null) return;

            var hwnd = new WindowInteropHelper(dialogOwner).Handle;
            // Returns the new credential id, or null or empty when nothing was registered, which
            // ends the flow before naming.
            var credentialId = await vm.RegisterCredentialAsync(hwnd);
            if (string.IsNullOrEmpty(credentialId)) return;

            var name = NameInputDialog.Prompt(dialogOwner,
                AdminStrings.UserDlgNameSetTitle,
                AdminStrings.UserDlgNameSetBody, "");
            // Cancelling the name prompt leaves the new credential without a rename call.
            if (string.IsNullOrEmpty(name)) return;
            vm.RenameDevice(credentialId, name);
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Refresh reloads through the same call used on load.
            if (ViewModel != null)
                await ViewModel.LoadUsersAsync();
        }

        /// <summary>
        /// デバイスの名前を変更する
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RenameDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            var vm = ViewModel;
            // Rename expects a DeviceItem in Tag, while delete below expects the credential id
            // string itself.
            if ((sender as Button)?.Tag is not DeviceItem device || vm == null) return;

            var dialogOwner = Window.GetWindow(this);
            if (dialogOwner == null) return;

            var newName = NameInputDialog.Prompt(dialogOwner,
                AdminStrings.UserDlgRenameTitle,
                string.Format(AdminStrings.UserDlgRenameBody, device.DeviceName),
                device.DeviceName);
            // Prompt trims its result, so an unchanged name or a cancel makes no update call.
            if (string.IsNullOrEmpty(newName) || newName == device.DeviceName)
                return;
            vm.RenameDevice(device.CredentialId, newName);
        }

        private async void DeleteDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            // A Tag that is null or not a string ends the handler before any confirmation appears.
            if ((sender as Button)?.Tag is not string credentialId) return;

            if (MessageBox.Show(AdminStrings.UserDlgDeleteConfirmBody,
                    AdminStrings.UserDlgDeleteConfirmTitle,
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // The view model is checked only after confirmation, so a missing view model still
            // shows the question and then does nothing.
            var vm = ViewModel;
            if (vm == null) return;
            await vm.DeleteCredentialAsync(credentialId);
        }

        private async void IssueRecoveryButton_Click(object sender, RoutedEventArgs e)
        {
            var vm = ViewModel;
            if (vm == null) return;

            // Confirmation is asked only when codes already exist; because of the short-circuit,
            // no dialog appears on the first issue. The message is filled with the remaining and
            // total counts, for example 7 and 10.
            if (vm.RecoveryIssued && MessageBox.Show(
                    string.Format(AdminStrings.RecoveryDlgReissueConfirmBody, vm.RecoveryRemaining, vm.RecoveryTotal),
                    AdminStrings.RecoveryDlgReissueConfirmTitle,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // Requests DefaultRecoveryCodeCount codes, which is 10; a null or empty array means
            // nothing to display.
            var codes = await vm.IssueRecoveryCodesAsync(DefaultRecoveryCodeCount);
            if (codes == null || codes.Length == 0) return;

            var ownerWindow = Window.GetWindow(this);
            if (ownerWindow == null) return;
            // The codes are shown together with the local machine name.
            RecoveryCodeDisplayDialog.Show(ownerWindow, System.Environment.MachineName, codes);
        }

        private async void RevokeRecoveryButton_Click(object sender, RoutedEventArgs e)
        {
            var vm = ViewModel;
            if (vm == null) return;

            // Revoking is refused with an informational message when no codes have been issued.
            if (!vm.RecoveryIssued)
            {
                MessageBox.Show(AdminStrings.RecoveryDlgNoCodesBody,
                    AdminStrings.RecoveryDlgNoCodesTitle,
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The confirmation repeats the remaining and total counts before the revoke is
            // awaited.
            if (MessageBox.Show(
                    string.Format(AdminStrings.RecoveryDlgRevokeConfirmBody, vm.RecoveryRemaining, vm.RecoveryTotal),
                    AdminStrings.RecoveryDlgRevokeConfirmTitle,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            await vm.RevokeRecoveryCodesAsync();
        }
    }
}
