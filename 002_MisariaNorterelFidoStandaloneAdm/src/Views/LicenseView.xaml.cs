/*
 * Forwards license-screen actions to the LicenseViewModel held in DataContext, using the standard
 * open and save file dialogs to get paths first. The view model loads data when the control is
 * loaded and does all reading, copying and writing. If DataContext is not a LicenseViewModel,
 * every action does nothing.
 */
using Misaria.Norterel.FidoStandalone.Administrate.Properties;
using Misaria.Norterel.FidoStandalone.Administrate.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Misaria.Norterel.FidoStandalone.Administrate.Views
{
    /// <summary>
    /// ライセンスキー画面のコードビハインド
    /// </summary>
    public partial class LicenseView : UserControl
    {
        /// <summary>
        /// The as cast yields null for any other DataContext type, which is why each call below
        /// uses the null-conditional operator.
        /// </summary>
        private LicenseViewModel ViewModel => DataContext as LicenseViewModel;

        public LicenseView()
        {
            // WPF can raise Loaded again whenever the control re-enters the visual tree, so Load
            // may run more than once.
            InitializeComponent();

            // ロード時に現在のライセンス情報を取得する
            Loaded += (s, e) => ViewModel?.Load();
        }

        /// <summary>
        /// ライセンスキーをインポートボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ImportButton_Click(object sender, RoutedEventArgs e)
        {
            // Only one file can be chosen; FilterIndex is 1-based, so the first filter pair from
            // the resource string is preselected.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = AdminStrings.LicenseDlgSelectTitle,
                Filter = AdminStrings.LicenseFilter,
                FilterIndex = 1,
                Multiselect = false
            };
            // ShowDialog returns a nullable bool, and both false and null are treated as cancel.
            if (dialog.ShowDialog() != true)
                return;

            // Only the chosen path is passed on; reading and validating the key file happen in the
            // view model.
            ViewModel?.Import(dialog.FileName);
        }
        /// <summary>
        /// マシンコードをコピーボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CopyMachineCodeButton_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.CopyMachineCode();
        }

        /// <summary>
        /// マシンコードをCSVにエクスポートボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ExportMachineCodeButton_Click(object sender, RoutedEventArgs e)
        {
            // The suggested name is built from the local machine name, for example a machine named
            // PC01 gives machinecode-PC01.csv; OverwritePrompt asks before an existing file is
            // replaced.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = AdminStrings.MachineCodeCsvSaveTitle,
                Filter = AdminStrings.MachineCodeCsvFilter,
                FilterIndex = 1,
                FileName = "machinecode-" + Environment.MachineName + ".csv",
                OverwritePrompt = true
            };
            if (dialog.ShowDialog() != true)
                return;

            // The view model writes the CSV to the confirmed path.
            ViewModel?.ExportMachineCodeCsv(dialog.FileName);
        }
    }
}
