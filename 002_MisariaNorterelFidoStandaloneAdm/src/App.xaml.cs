/*
 * Starts the administration app. It reads log4net settings from a file beside the executable,
 * initializes localization, and installs a UI-thread handler for unhandled exceptions. When the
 * loaded settings require it, an administrator login dialog must succeed first. A cancelled or
 * failed login shuts the app down. An exception while loading settings or showing the dialog is
 * shown in a localized error box and also shuts the app down. In both cases no main window is
 * created. Only after this gate passes is the main window built, registered as MainWindow and
 * shown.
 */
using log4net;
using Misaria.Norterel.FidoStandalone.Administrate.Localization;
using Misaria.Norterel.FidoStandalone.Administrate.Properties;
using Misaria.Norterel.FidoStandalone.Common.Define;
using System;
using System.Windows;
using System.Windows.Threading;

namespace Misaria.Norterel.FidoStandalone.Administrate
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(App));

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // ログ設定は exe と同じフォルダの Conf\Log4net.Config.xml から読み込む。
            log4net.Config.XmlConfigurator.Configure(
                new System.IO.FileInfo(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Conf\Log4net.Config.xml")));

            // Localization is initialized before the error paths below, which use the localized
            // AdminStrings texts.
            LocalizationManager.Instance.Initialize();

            DispatcherUnhandledException += OnDispatcherUnhandledException;

            MainWindow mainWindow;
            try
            {
                // RequireAdminAuth が有効な場合は起動時に管理者認証を行う
                var setting = StandaloneSettingDefine.Load();
                if (setting.RequireAdminAuth)
                {
                    logger.Info("RequireAdminAuth=true, performing startup administrator authentication.");
                    var loginDialog = new Views.AdminLoginDialog();
                    bool? authenticated = loginDialog.ShowDialog();
                    // ShowDialog returns null or false when the dialog is closed or cancelled, so
                    // only an explicit true lets startup continue.
                    if (authenticated != true)
                    {
                        logger.Info("Startup administrator authentication failed or was canceled, exiting the application.");
                        // The return after Shutdown stops the main window from being created.
                        Shutdown();
                        return;
                    }
                    logger.Info("Startup administrator authentication succeeded.");
                }
            }
            catch (Exception ex)
            {
                logger.Error("An unexpected error occurred in the startup administrator authentication flow.", ex);
                // The exception message is inserted into the localized body template. The catch
                // covers both the settings load and the dialog.
                MessageBox.Show(string.Format(AdminStrings.StartupAuthErrorBody, ex.Message), AdminStrings.StartupErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
                return;
            }

            mainWindow = new MainWindow();
            // MainWindow は遅延起動しているため、MainWindow の起動完了後にアプリ全体の ShutdownMode を変更する
            ShutdownMode = ShutdownMode.OnMainWindowClose;

            MainWindow = mainWindow;
            mainWindow.Show();
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // 予期せぬ例外（XAML パース失敗・リソース欠落 等）はここで捕まえてログ記録し
            // ダイアログを出すことで、サイレント終了（ノーリスポンス）を防ぐ。
            logger.Error("An unhandled exception occurred.", e.Exception);
            MessageBox.Show(
                string.Format(AdminStrings.UnexpectedErrorBody, e.Exception.Message),
                AdminStrings.CommonError,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Marking the exception handled keeps the process running after the dialog instead of
            // letting WPF terminate it.
            e.Handled = true;
        }
    }
}
