/*
 * Holds the main window's code-behind. It sets a MainViewModel as the DataContext and links the
 * language combo box to LocalizationManager. A flag silences the selection handler while the
 * constructor syncs the box to the current culture, so start-up does not call SetCulture again.
 */
using MahApps.Metro.Controls;
using Misaria.Norterel.FidoStandalone.Administrate.Localization;
using Misaria.Norterel.FidoStandalone.Administrate.ViewModels;
using Misaria.Norterel.FidoStandalone.Administrate.Views;
using System.Windows.Controls;

namespace Misaria.Norterel.FidoStandalone.Administrate
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        private bool _suppressLanguageChange;

        public MainWindow()
        {
            InitializeComponent();
            // 各タブの ViewModel をまとめる MainViewModel を画面全体の DataContext にする。
            DataContext = new MainViewModel();
            // 起動時の表示言語に合わせて言語選択を初期化する。
            _suppressLanguageChange = true;
            // Index 1 stands for Japanese and index 0 for any other current culture.
            LanguageSelector.SelectedIndex = LocalizationManager.Instance.IsJapanese ? 1 : 0;
            _suppressLanguageChange = false;
        }

        private void LanguageSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressLanguageChange)
            {
                return;
            }
            // The item's Tag string is passed as the culture name. Selections without a
            // ComboBoxItem or a string Tag are ignored.
            if (LanguageSelector.SelectedItem is ComboBoxItem item && item.Tag is string culture)
            {
                LocalizationManager.Instance.SetCulture(culture);
            }
        }
    }
}
