/*
 * Builds the main window's tab view models, loads the license once at construction, and mirrors
 * License.IsOperational into IsLicenseRegistered. Whenever the license is not operational, it
 * selects tab index 4. The PropertyChanged handler is attached only after the first Load, so the
 * starting state comes from the explicit assignment in the constructor.
 */
using System.ComponentModel;

namespace Misaria.Norterel.FidoStandalone.Administrate.ViewModels
{
    /// <summary>
    /// メインウィンドウの ViewModel
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        private bool _isLicenseRegistered;
        private int _selectedTabIndex;

        // 各タブの ViewModel
        public UserManageViewModel UserManage { get; }
        public AdminSettingsViewModel AdminSettings { get; }
        public MasterKeyViewModel MasterKey { get; }
        public SettingsViewModel Settings { get; }
        public LicenseViewModel License { get; }
        public AboutViewModel About { get; }

        /// <summary>
        /// ライセンスの機能が動作する状態かどうか。
        /// License.IsOperational を PropertyChanged ハンドラで反映する。
        /// </summary>
        public bool IsLicenseRegistered
        {
            get { return _isLicenseRegistered; }
            private set { SetProperty(ref _isLicenseRegistered, value); }
        }

        /// <summary>
        /// 現在選択しているタブのインデックス
        /// </summary>
        public int SelectedTabIndex
        {
            get { return _selectedTabIndex; }
            set { SetProperty(ref _selectedTabIndex, value); }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public MainViewModel()
        {
            // 各タブの ViewModel を作成する
            License = new LicenseViewModel();
            UserManage = new UserManageViewModel();
            AdminSettings = new AdminSettingsViewModel();
            MasterKey = new MasterKeyViewModel();
            Settings = new SettingsViewModel();
            About = new AboutViewModel();

            // 状態の初期設定
            License.Load();
            // An explicit copy is needed because the handler below is not attached yet when Load
            // runs.
            IsLicenseRegistered = License.IsOperational;

            // ライセンスが未登録の場合はライセンスタブを開く
            if (!IsLicenseRegistered)
            {
                SelectedTabIndex = 4; // ライセンスタブ
            }

            // タブの有効状態をライセンスの状態と連動させる
            License.PropertyChanged += OnLicensePropertyChanged;
        }

        /// <summary>
        /// ライセンス状態の変更に合わせてタブの有効状態を更新するハンドラ。
        /// </summary>
        /// <param name="sender">イベント発火元</param>
        /// <param name="e">イベント引数</param>
        private void OnLicensePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other LicenseViewModel notifications, such as the status texts, do not affect tab
            // enablement.
            if (e.PropertyName != nameof(LicenseViewModel.IsOperational))
            {
                return;
            }

            IsLicenseRegistered = License.IsOperational;

            // ライセンスが動作しない状態になった場合はライセンスタブを開く
            if (!IsLicenseRegistered)
            {
                // The tab is switched only when the license is not operational; becoming
                // operational leaves the current tab selected.
                SelectedTabIndex = 4; // ライセンスタブ
            }
        }
    }
}
