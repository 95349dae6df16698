/*
 * Code-behind for the administrator authenticator settings. The view model loads its data when the
 * control fires Loaded, and three button handlers register, rename or delete a device. Row buttons
 * carry their AdminDeviceItem in Tag. A handler returns silently when DataContext is not an
 * AdminSettingsViewModel, or when the item or the window it needs is missing.
 */
using Microsoft.Win32;
using Misaria.Norterel.FidoStandalone.Administrate.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Misaria.Norterel.FidoStandalone.Administrate.Views
{
    public partial class AdminSettingsView : UserControl
    {
        private AdminSettingsViewModel ViewModel => DataContext as AdminSettingsViewModel;

        public AdminSettingsView()
        {
            InitializeComponent();
            Loaded += (s, e) => ViewModel?.Load();
        }

        private async void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            var vm = ViewModel;
            if (vm == null) { return; }
            var window = Window.GetWindow(this);
            if (window == null) { return; }
            // The native window handle gives the platform authenticator dialog an owner window,
            // which is why a window must exist first.
            var hwnd = new WindowInteropHelper(window).Handle;

            var newId = await vm.RegisterAdminCredentialAsync(hwnd);
            // A null or empty credential ID means no registration finished, so no naming prompt
            // appears.
            if (string.IsNullOrEmpty(newId))
            {
                return;
            }
            var newName = NameInputDialog.Prompt(
                window,
                Properties.AdminStrings.UserDlgNameSetTitle,
                Properties.AdminStrings.UserDlgNameSetBody,
                "");
            // An empty answer leaves the new device's name as it is.
            if (string.IsNullOrEmpty(newName))
            {
                return;
            }
            vm.RenameDevice(newId, newName);
        }

        private void RenameButton_Click(object sender, RoutedEventArgs e)
        {
            var vm = ViewModel;
            var item = (sender as Button)?.Tag as AdminDeviceItem;
            if (vm == null || item == null) { return; }
            var window = Window.GetWindow(this);
            if (window == null) { return; }

            var newName = NameInputDialog.Prompt(
                window,
                Properties.AdminStrings.UserDlgRenameTitle,
                string.Format(Properties.AdminStrings.UserDlgRenameBody, item.Name),
                item.Name);
            // An empty or unchanged name makes no call to RenameDevice.
            if (string.IsNullOrEmpty(newName) || newName == item.Name)
            {
                return;
            }
            vm.RenameDevice(item.CredentialId, newName);
        }

        private void DeleteDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            var vm = ViewModel;
            var item = (sender as Button)?.Tag as AdminDeviceItem;
            if (vm == null || item == null) { return; }

            var result = MessageBox.Show(
                string.Format(Properties.AdminStrings.AdminDlgDeleteConfirmBody, item.Name),
                Properties.AdminStrings.UserDlgDeleteConfirmTitle,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            // Any answer other than Yes, including closing the box, leaves the device in place.
            if (result != MessageBoxResult.Yes)
            {
                return;
            }
            vm.DeleteDevice(item.CredentialId);
        }
    }
}
