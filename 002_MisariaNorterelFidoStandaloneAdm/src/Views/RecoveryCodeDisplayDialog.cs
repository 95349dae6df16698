/*
 * Shows one machine's recovery codes in plain text, numbered in a text box of a modal window, and
 * lets the user copy the list to the clipboard or save it to a text file. Both actions report
 * success or failure in ActionStatusText instead of throwing. Both also reuse the text box
 * content, so the copied and saved lists match what is displayed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using MahApps.Metro.Controls;
using Misaria.Norterel.FidoStandalone.Administrate.Helpers;
using Misaria.Norterel.FidoStandalone.Administrate.Properties;

namespace Misaria.Norterel.FidoStandalone.Administrate.Views
{
    /// <summary>
    /// リカバリーコードを平文で表示するダイアログ。
    /// </summary>
    public partial class RecoveryCodeDisplayDialog : MetroWindow
    {
        private readonly string[] _codes;
        private readonly string _machineName;

        private RecoveryCodeDisplayDialog(string machineName, string[] codes)
        {
            InitializeComponent();
            _machineName = machineName;
            // A null code array is treated as empty, so the count reads zero and the text box is
            // blank.
            _codes = codes ?? new string[0];

            UserText.Text = string.Format(AdminStrings.RecoveryDlgUserText, machineName, _codes.Length);
            CodesTextBox.Text = FormatCodes(_codes);
        }

        public static void Show(Window owner, string machineName, string[] codes)
        {
            var dlg = new RecoveryCodeDisplayDialog(machineName, codes) { Owner = owner };
            dlg.ShowDialog();
        }

        private static string FormatCodes(string[] codes)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < codes.Length; i++)
            {
                // D2 pads the number to two digits. For example, codes A and B give "No. 01: A"
                // and "No. 02: B" on separate lines, and a hundredth code prints as 100.
                sb.Append("No. ").Append((i + 1).ToString("D2")).Append(": ").AppendLine(codes[i]);
            }
            // TrimEnd drops the line break after the last code, so no empty final line is shown or
            // saved.
            return sb.ToString().TrimEnd();
        }

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ClipboardHelper.SetText(CodesTextBox.Text);
                ActionStatusText.Text = AdminStrings.RecoveryDlgCopied;
            }
            catch (Exception ex)
            {
                ActionStatusText.Text = string.Format(AdminStrings.RecoveryDlgCopyFailed, ex.Message);
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Each character not allowed in a file name becomes an underscore; for example, a
            // machine name PC:01 becomes PC_01.
            string safeMachineName = string.Concat(_machineName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            string defaultName = string.Format("NorteRelFido_RecoveryCodes_{0}_{1:yyyyMMdd_HHmmss}.txt", safeMachineName, DateTime.Now);

            var dlg = new SaveFileDialog
            {
                Title = AdminStrings.RecoveryDlgSaveTitle,
                Filter = AdminStrings.RecoveryDlgTxtFilter,
                FileName = defaultName,
                AddExtension = true,
                DefaultExt = ".txt",
                OverwritePrompt = true
            };
            if (dlg.ShowDialog(this) != true)
                return;

            try
            {
                // The replacements turn every line ending in the header into CRLF: existing CRLF
                // first becomes LF, then every LF becomes CRLF, so no line ending is doubled.
                string header = string.Format(
                    AdminStrings.RecoveryDlgFileHeader,
                    _machineName,
                    DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"),
                    _codes.Length)
                    .Replace("\r\n", "\n")
                    .Replace("\n", "\r\n");

                // The file is written as UTF-8 with a byte order mark, and an existing file is
                // replaced after the overwrite prompt.
                File.WriteAllText(dlg.FileName, header + CodesTextBox.Text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
                ActionStatusText.Text = string.Format(AdminStrings.RecoveryDlgSaved, Path.GetFileName(dlg.FileName));
            }
            catch (Exception ex)
            {
                ActionStatusText.Text = string.Format(AdminStrings.RecoveryDlgSaveFailed, ex.Message);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
