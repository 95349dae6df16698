/*
 * Code-behind for the settings screen that loads values when the control is loaded and hands the
 * export and import buttons to the SettingsViewModel in DataContext, passing along the window that
 * contains the control.
 */
using Misaria.Norterel.FidoStandalone.Administrate.ViewModels;
using System.Windows.Controls;

namespace Misaria.Norterel.FidoStandalone.Administrate.Views
{
    /// <summary>
    /// 設定画面のコードビハインド
    /// </summary>
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Null when DataContext is another type, in which case every action is skipped.
        /// </summary>
        private SettingsViewModel ViewModel => DataContext as SettingsViewModel;

        public SettingsView()
        {
            InitializeComponent();

            // ロード時に現在の設定値を取得する
            Loaded += (s, e) => ViewModel?.Load();
        }

        /// <summary>
        /// 設定をエクスポートボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ExportButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Window.GetWindow returns null when the control is not hosted in a window, and that
            // null is passed through unchanged.
            ViewModel?.ExportConfig(System.Windows.Window.GetWindow(this));
        }

        /// <summary>
        /// 設定をインポートボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ImportButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ViewModel?.ImportConfig(System.Windows.Window.GetWindow(this));
        }
    }
}
