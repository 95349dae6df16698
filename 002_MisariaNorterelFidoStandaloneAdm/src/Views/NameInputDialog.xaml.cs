/*
 * A modal name-entry dialog that can be created only through the static Prompt method. It trims
 * the typed text, rejects empty text and text longer than the device-name limit with an inline
 * error, and on success exposes the name and closes with DialogResult true. Prompt returns that
 * name, or null when the dialog is closed any other way.
 */
using MahApps.Metro.Controls;
using Misaria.Norterel.FidoStandalone.Administrate.Properties;
using Misaria.Norterel.FidoStandalone.Common.Define;
using System.Windows;
using System.Windows.Input;

namespace Misaria.Norterel.FidoStandalone.Administrate.Views
{
    /// <summary>
    /// 名前入力ダイアログ
    /// </summary>
    public partial class NameInputDialog : MetroWindow
    {
        /// <summary>
        /// 名前の最大文字数
        /// </summary>
        private const int DeviceNameMaxLength = StandaloneDeviceCredential.MaxDeviceNameLength;

        /// <summary>
        /// 入力された名前（OK時のみ不初値）
        /// </summary>
        public string InputName { get; private set; }

        /// <summary>
        /// The constructor is private, so every caller goes through Prompt.
        /// </summary>
        private NameInputDialog(string title, string message, string initialValue)
        {
            InitializeComponent();
            Title = title;
            MessageText.Text = message;
            NameTextBox.MaxLength = DeviceNameMaxLength;
            // MaxLength limits only user input, so a longer initial value set here is kept and is
            // caught by the length check when OK is pressed.
            NameTextBox.Text = initialValue ?? string.Empty;

            // Focus and selection are applied once the window is loaded, so typing immediately
            // replaces the prefilled text.
            Loaded += (s, e) =>
            {
                NameTextBox.Focus();
                NameTextBox.SelectAll();
            };
        }

        /// <summary>
        /// 名前入力ダイアログを表示し、入力された名前を返す
        /// </summary>
        /// <param name="owner">親ウィンドウ</param>
        /// <param name="title">ダイアログタイトル</param>
        /// <param name="message">案内メッセージ</param>
        /// <param name="initialValue">初期入力値</param>
        /// <returns>入力された名前（キャンセル時は null）</returns>
        public static string Prompt(Window owner, string title, string message, string initialValue = "")
        {
            var dialog = new NameInputDialog(title, message, initialValue)
            {
                Owner = owner
            };
            // InputName is set only on the OK path, so cancel or the window's close button yields
            // null.
            return dialog.ShowDialog() == true ? dialog.InputName : null;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Trimming makes whitespace-only input empty: for example "  abc " becomes "abc", and
            // "   " is rejected as required.
            var name = NameTextBox.Text?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                ErrorText.Text = AdminStrings.NameInputRequired;
                NameTextBox.Focus();
                return;
            }
            // The limit applies to the trimmed length.
            if (name.Length > DeviceNameMaxLength)
            {
                ErrorText.Text = string.Format(AdminStrings.NameInputTooLong, DeviceNameMaxLength);
                NameTextBox.Focus();
                return;
            }
            // InputName is assigned before DialogResult, because setting DialogResult closes the
            // window and lets ShowDialog return.
            InputName = name;
            DialogResult = true;
            Close();
        }

        private void NameTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter runs the same validation as the OK button; the handler does not use its
            // arguments.
            if (e.Key == Key.Enter)
                OkButton_Click(sender, e);
        }
    }
}
