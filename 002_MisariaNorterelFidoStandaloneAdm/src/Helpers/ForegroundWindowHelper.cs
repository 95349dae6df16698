using System.Runtime.InteropServices;

namespace Misaria.Norterel.FidoStandalone.Administrate.Helpers
{
    /// <summary>
    /// フォアグラウンドウィンドウ操作ヘルパー。
    /// </summary>
    internal static class ForegroundWindowHelper
    {
        private const int ASFW_ANY = -1;

        /// <summary>
        /// WebAuthn 呼び出しの直前に呼び、別プロセスで表示される Windows セキュリティの
        /// ダイアログが前面に出られるようにする。
        /// </summary>
        public static void AllowWebAuthnDialogForeground()
        {
            // The return code is ignored: without the right the dialog still opens, only behind.
            AllowSetForegroundWindow(ASFW_ANY);
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool AllowSetForegroundWindow(int dwProcessId);
    }
}
