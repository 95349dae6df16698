// Stands in for MahApps.Metro.Controls.MetroWindow: a Window whose minimize and
// maximize/restore caption buttons can be hidden (ShowMinButton, ShowMaxRestoreButton).
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
        public static readonly DependencyProperty ShowMinButtonProperty = DependencyProperty.Register(
            nameof(ShowMinButton), typeof(bool), typeof(MetroWindow), new PropertyMetadata(true, OnCaptionButtonChanged));

        public static readonly DependencyProperty ShowMaxRestoreButtonProperty = DependencyProperty.Register(
            nameof(ShowMaxRestoreButton), typeof(bool), typeof(MetroWindow), new PropertyMetadata(true, OnCaptionButtonChanged));

        public bool ShowMinButton
        {
            get { return (bool)GetValue(ShowMinButtonProperty); }
            set { SetValue(ShowMinButtonProperty, value); }
        }

        public bool ShowMaxRestoreButton
        {
            get { return (bool)GetValue(ShowMaxRestoreButtonProperty); }
            set { SetValue(ShowMaxRestoreButtonProperty, value); }
        }

        private const int GWL_STYLE = -16;
        private const int WS_MAXIMIZEBOX = 0x10000;
        private const int WS_MINIMIZEBOX = 0x20000;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            ApplyCaptionButtons();
        }

        private static void OnCaptionButtonChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((MetroWindow)d).ApplyCaptionButtons();
        }

        // 最小化・最大化ボタンの有無をウィンドウスタイルに反映する（ハンドル作成前は OnSourceInitialized で反映）
        private void ApplyCaptionButtons()
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero)
            {
                return;
            }
            // Unlike MahApps, which draws its own caption buttons and hides those, this stub
            // switches the native WS_MINIMIZEBOX and WS_MAXIMIZEBOX style bits on the window
            // handle.
            int style = GetWindowLong(hwnd, GWL_STYLE);
            style = ShowMinButton ? style | WS_MINIMIZEBOX : style & ~WS_MINIMIZEBOX;
            style = ShowMaxRestoreButton ? style | WS_MAXIMIZEBOX : style & ~WS_MAXIMIZEBOX;
            SetWindowLong(hwnd, GWL_STYLE, style);
        }
    }
}
