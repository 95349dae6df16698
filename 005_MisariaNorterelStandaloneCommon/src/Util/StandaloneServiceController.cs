/*
 * Controls the Windows service named in serviceName from a non-service process. It starts and
 * stops the service with ServiceController, waiting until the target state is reached, reports
 * whether the service is stopped, and switches its start mode between Automatic and Manual through
 * the WMI Win32_Service class. Whether the current process is itself the service is decided once,
 * in the static constructor, from the process name. When it is, every control method returns early
 * and Running reports true. Start-mode changes silently do nothing without administrator rights.
 */
using Misaria.Norterel.Standalone.Common.Environment;
using System;
using System.Diagnostics;
using System.Management;
using System.ServiceProcess;

namespace Misaria.Norterel.Standalone.Common.Util
{
    public static class StandaloneServiceController
    {
        private const string serviceName = "NorteRelWinLogonStandaloneService";
        private static readonly log4net.ILog logger;

        private static readonly bool isService;

        static StandaloneServiceController()
        {
            logger = log4net.LogManager.GetLogger("EnvironmentUtils");
            logger.Debug("StandaloneServiceController static constractor started.");

            // サービス実行しているかどうかは、
            // プロセス名が「(ホストプロセスの実行ファイル名)Service」にしていることで判断する。
            string procName = null;
            using (var currentProc = Process.GetCurrentProcess())
            {
                procName = currentProc.ProcessName;
                // A case-sensitive ordinal match anywhere in the name: "HostService" sets the
                // flag, but "hostservice" does not.
                if (procName != null && procName.Contains("Service"))
                    isService = true;
            }
            logger.Debug("StandaloneServiceController static constractor finished. procName:" + (procName ?? "(null)") + " isService:" + isService);
        }

        public static bool IsService
        {
            get
            {
                return isService;
            }
        }

        /// <summary>
        /// スタンドアロンサービスの生存状況を表す
        /// (Falseである場合でも、実稼働中の可能性があるため、
        /// スタンドアロンプロセスが（起動に失敗して等で）必ず生存しているとは限らない)
        /// </summary>
        public static bool Running
        {
            get
            {
                if (isService) return true;
                try
                {
                    using (var sc = new ServiceController(serviceName))
                    {
                        sc.Refresh();
                        // Any status other than Stopped counts as running, including StartPending,
                        // StopPending and Paused.
                        return !(sc.Status == ServiceControllerStatus.Stopped);
                    }
                }
                catch
                {
                    // Any failure, such as the service not being installed, reads as not running.
                    return false;
                }
            }
        }

        /// <summary>
        /// スタンドアロンサービスを自動開始へ戻す。
        /// </summary>
        public static void SetWakeupAutomaticStart()
        {
            if (isService) return;

            // サービスの開始モードの変更には管理者権限が必要な為、
            // 権に破れたらそのままリターンで仕方ない
            if (!EnvironmentUtils.IsAdministrator()) return;

            // サービスの開始モードを自動に変更できる唯一の手段である<see cref="ServiceInstaller"/>が
            // インストール時以外にしかインスンタンス化できないため、ここの実装は
            // <see cref="ServiceInstaller.Install(System.Collections.IDictionary"/> メソッドを参考に
            // WMIを通じてサービスの開始モードを自動に設定する。

            using (var obj = new ManagementObject(new ManagementPath(string.Format("Win32_Service.Name='{0}'", serviceName))))
            {
                // The status returned by ChangeStartMode is discarded; only an exception from WMI
                // reaches the caller.
                obj.InvokeMethod("ChangeStartMode", new object[] { "Automatic" });
            }
        }

        /// <summary>
        /// スタンドアロンサービスを起動する。
        /// </summary>
        public static void Start()
        {
            if (isService) return;

            // スタンドアロンサービスを起動する。
            logger.Info("Start StandaloneService.");

            // インストールされたサービスを取得して
            using (var sc = new ServiceController(serviceName))
            {
                // The Start call that follows throws InvalidOperationException when the service
                // cannot be started, for example when it is already running. The wait after it has
                // no timeout and blocks until the service reports Running.
                sc.Refresh();

                // サービスを起動する
                sc.Start();

                logger.Info("Starting StandaloneService...");

                // 起動するまで待ちで仕方ない
                sc.WaitForStatus(ServiceControllerStatus.Running);

                sc.Refresh();
            }

            logger.Info("Finish starting StandaloneService.");
        }

        /// <summary>
        /// スタンドアロンサービスを停止し、サービスのスタートモードをManualに戻す。
        /// </summary>
        public static void Stop()
        {
            // Stop below throws InvalidOperationException when the service cannot be stopped, for
            // example when it is already stopped. The wait after it has no timeout and blocks
            // until Stopped.
            if (isService) return;

            // スタンドアロンサービスを取得する。
            using (var sc = new ServiceController(serviceName))
            {
                // 取得結果の内容を最新のものにする。
                sc.Refresh();

                // 動作状態のサービスを停止する。
                sc.Stop();

                // サービスが停止中かもしれない
                // 停止するまで待ちで仕方ない
                sc.WaitForStatus(ServiceControllerStatus.Stopped);

                sc.Refresh();
            }
        }

        /// <summary>
        /// スタンドアロンサービスを手動開始へ戻す。
        /// </summary>
        public static void SetWakeupManualStart()
        {
            if (isService) return;
            // サービスの開始モードの変更には管理者権限が必要な為、
            // 権に破れたらそのままリターンで仕方ない
            if (!EnvironmentUtils.IsAdministrator()) return;

            // サービスの開始モードを手動に変更できる唯一の手段である<see cref="ServiceInstaller"/>が
            // インストール時以外にしかインスンタンス化できないため、ここの実装は
            // <see cref="ServiceInstaller.Install(System.Collections.IDictionary"/> メソッドを参考に
            // WMIを通じてサービスの開始モードを手動に設定する。

            using (var obj = new ManagementObject(new ManagementPath(string.Format("Win32_Service.Name='{0}'", serviceName))))
            {
                // Follows the same pattern as SetWakeupAutomaticStart with the mode set to Manual,
                // and the result code is likewise discarded.
                obj.InvokeMethod("ChangeStartMode", new object[] { "Manual" });
            }
        }
    }
}
