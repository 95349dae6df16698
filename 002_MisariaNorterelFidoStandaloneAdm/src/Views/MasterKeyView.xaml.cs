/*
 * Code-behind for the master key screen that forwards actions to the MasterKeyViewModel in
 * DataContext. Registering a key is a chain: a warning confirmation, an awaited registration that
 * receives the owner window's handle, then a name prompt whose result renames the new credential.
 * Rename and delete work on the MasterDeviceItem stored in the clicked button's Tag. Each handler
 * returns quietly when the view model, the owning window or the row item is missing.
 */
using Misaria.Norterel.FidoStandalone.Administrate.Properties;
using Misaria.Norterel.FidoStandalone.Administrate.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Misaria.Norterel.FidoStandalone.Administrate.Views
{
    /// <summary>
    /// マスターキー情報画面のコードビハインド
    /// </summary>
    public partial class MasterKeyView : UserControl
    {
        /// <summary>
        /// Null when DataContext is not a MasterKeyViewModel.
        /// </summary>
        private MasterKeyViewModel ViewModel => DataContext as MasterKeyViewModel;

        public MasterKeyView()
        {
            // Loaded may fire again when the control is re-attached, reloading the data each time.
            InitializeComponent();

            // ロード時に現在のマスターキー情報を取得する
            Loaded += (s, e) => ViewModel?.Load();
        }

        /// <summary>
        /// 新規マスターキー登録
        /// ・マスターキー登録確認ダイアログを表示
        /// ・マスターキーを登録
        /// ・マスターキー登録名設定ダイアログを表示
        /// ・入力した名前で登録情報を更新
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            // The view model is captured once so the same instance is used after the await, even
            // if DataContext changes meanwhile.
            var vm = ViewModel;
            if (vm == null) return;
            // The owning window provides both the native handle and the owner of the name dialog;
            // it is null when the control is not hosted in a window.
            var dialogOwner = Window.GetWindow(this);
            if (dialogOwner == null) return;

            // The last argument makes No the default button, so pressing Enter declines the
            // registration.
            if (MessageBox.Show(
                    AdminStrings.MasterDlgRegisterConfirmBody,
                    AdminStrings.MasterDlgRegisterConfirmTitle,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            var hwnd = new WindowInteropHelper(dialogOwner).Handle;
            var credentialId = await vm.RegisterMasterKeyAsync(hwnd);
            // A null or empty credential id means no credential came back, so naming is skipped.
            if (string.IsNullOrEmpty(credentialId)) return;

            var name = NameInputDialog.Prompt(dialogOwner,
                AdminStrings.MasterDlgNameSetTitle,
                AdminStrings.MasterDlgNameSetBody, "");
            // Cancelling the name prompt leaves the newly registered key as it is, without a
            // rename call.
            if (string.IsNullOrEmpty(name)) return;
            vm.RenameDevice(credentialId, name);
        }
        /// <summary>
        /// 名前変更
        /// ・行データを取得
        /// ・マスターキー登録名変更ダイアログ表示
        /// ・ダイアログで入力した名前で登録情報を更新
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RenameButton_Click(object sender, RoutedEventArgs e)
        {
            var vm = ViewModel;
            // The pattern fails for a null sender, a non-button sender or a Tag of another type;
            // because of the short-circuit, device is assigned whenever execution continues.
            if ((sender as Button)?.Tag is not MasterDeviceItem device || vm == null) return;
            var dialogOwner = Window.GetWindow(this);
            if (dialogOwner == null) return;

            // The prompt shows the current name in the message and prefills it as the initial
            // value.
            var newName = NameInputDialog.Prompt(dialogOwner,
                AdminStrings.MasterDlgRenameTitle,
                string.Format(AdminStrings.UserDlgRenameBody, device.Name),
                device.Name);
            // Prompt returns the name already trimmed, so an unchanged name or a cancel produces
            // no rename call.
            if (string.IsNullOrEmpty(newName) || newName == device.Name)
                return;
            vm.RenameDevice(device.CredentialId, newName);
        }
        /// <summary>
        /// 削除処理
        /// ・行データを取得
        /// ・削除確認
        /// ・削除実行
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DeleteDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            var vm = ViewModel;
            if ((sender as Button)?.Tag is not MasterDeviceItem device || vm == null) return;

            // MessageBox is shown without an owner here, so this handler does not need the
            // containing window.
            if (MessageBox.Show(
                    string.Format(AdminStrings.MasterDlgDeleteConfirmBody, device.Name),
                    AdminStrings.MasterDlgDeleteConfirmTitle,
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Deletion is keyed by the credential id, not the display name.
            vm.DeleteDevice(device.CredentialId);
        }
    }
}
