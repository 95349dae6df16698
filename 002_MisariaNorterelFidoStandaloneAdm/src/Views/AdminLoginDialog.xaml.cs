/*
 * Runs administrator authentication through AdminAuthService, passing it this window's native
 * handle. The dialog closes with DialogResult true when the returned result reports success, and
 * with false when the cancel button is pressed. A failed or cancelled attempt leaves the dialog
 * open with a status message so the user can retry.
 */
using MahApps.Metro.Controls;
using Misaria.Norterel.FidoStandalone.Administrate.Properties;
using Misaria.Norterel.FidoStandalone.Administrate.Services;
using System.Windows;
using System.Windows.Interop;

namespace Misaria.Norterel.FidoStandalone.Administrate.Views
{
    /// <summary>
    /// 管理者認証ダイアログ
    /// </summary>
    public partial class AdminLoginDialog : MetroWindow
    {
        /// <summary>
        /// Each dialog instance owns its own service object, created with the window.
        /// </summary>
        private readonly AdminAuthService _authService = new AdminAuthService();

        /// <summary>
        /// 認証中フラグ
        /// </summary>
        private bool _isAuthenticating = false;

        public AdminLoginDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 認証ボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void AuthButton_Click(object sender, RoutedEventArgs e)
        {
            // Guards against a second authentication starting while the first is still being
            // awaited by this async void handler.
            if (_isAuthenticating) return;
            _isAuthenticating = true;
            AuthButton.IsEnabled = false;
            ProgressRing.IsActive = true;
            StatusText.Text = AdminStrings.AdminLoginTouching;

            // WindowInteropHelper.Handle is IntPtr.Zero until the native window exists, so this
            // relies on the dialog already being shown.
            var hwnd = new WindowInteropHelper(this).Handle;
            var result = await _authService.AuthenticateAsync(hwnd);

            if (result.Success)
            {
                DialogResult = true;
                Close();
            }
            else
            {
                // Controls and the re-entry flag are restored only on failure, so the button works
                // again for a retry; a cancel is reported separately from an error, whose message
                // is formatted into the status text.
                ProgressRing.IsActive = false;
                AuthButton.IsEnabled = true;
                _isAuthenticating = false;
                if (result.Cancelled)
                    StatusText.Text = AdminStrings.AdminLoginCanceled;
                else
                    StatusText.Text = string.Format(AdminStrings.AdminLoginFailed, result.ErrorMessage);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult requires the dialog to have been opened with ShowDialog;
            // otherwise WPF throws InvalidOperationException.
            DialogResult = false;
            Close();
        }
    }
}
