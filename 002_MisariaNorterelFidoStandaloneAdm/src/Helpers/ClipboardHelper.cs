/*
 * Puts Unicode text on the system clipboard as a data object, then flushes it through OLE so the
 * text is rendered onto the clipboard itself.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace Misaria.Norterel.FidoStandalone.Administrate.Helpers
{
    /// <summary>
    /// クリップボード操作ヘルパー。
    /// </summary>
    internal static class ClipboardHelper
    {
        /// <summary>
        /// クリップボードへテキストを設定し、設定直後に OLE 側をフラッシュする。
        /// </summary>
        public static void SetText(string text)
        {
            var dataObject = new DataObject();
            dataObject.SetText(text, TextDataFormat.UnicodeText);
            // With copy false the clipboard only references this data object; the flush that
            // follows renders it so the text outlives the process.
            Clipboard.SetDataObject(dataObject, copy: false);
            OleFlushClipboard();
        }

        /// <summary>
        /// クリップボードの内容をシステム（OLE）側へ確定させる。
        /// </summary>
        [DllImport("ole32.dll", SetLastError = false, ExactSpelling = true)]
        private static extern int OleFlushClipboard();
    }
}
