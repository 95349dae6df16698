/*
 * Runs the Windows service that sets up logging, secures the data folder, writes a fresh admin API
 * token, takes the settings lock, starts the license guard and log sweeper, and opens the WCF
 * host, while OnStop releases these again. Device logons arrive through the static
 * LoggedOnByDevice event of the WCF implementation and start a timer that checks every two seconds
 * whether that device key is still present. When it is gone, the console session is disconnected.
 * _watchLock guards the watched device and the timer, which the event handler, the timer callback,
 * OnSessionChange and OnStop all share. Session logon, logoff, lock and unlock are written to the
 * event log, and logoff and lock end any device watch.
 */
namespace Misaria.Norterel.FidoStandalone.Service
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.ServiceModel;
    using System.ServiceProcess;
    using System.Text;
    using System.Threading;
    using log4net;
    using Misaria.Norterel.Fido2.Device.Hid;
    using Misaria.Norterel.FidoStandalone.Common.Define;
    using Misaria.Norterel.FidoStandalone.Common.License;
    using Misaria.Norterel.FidoStandalone.Common.Logging;
    using Misaria.Norterel.FidoStandalone.Common.Security;
    using Misaria.Norterel.FidoStandalone.Common.Wcf;
    using Misaria.Norterel.FidoStandalone.Service.Util;
    using Misaria.Norterel.FidoStandalone.Service.Wcf;

    /// <summary>
    /// The Windows service: hosts the WCF endpoint and starts the license guard, the log sweeper,
    /// the settings lock and the device-removal lock.
    /// </summary>
    public class NorteRelWinLogonStandaloneService : ServiceBase
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(NorteRelWinLogonStandaloneService));

        /// <summary>Polling interval of the device key reported by NotifyLoggedOnDevice</summary>
        private const int DeviceWatchIntervalMilliseconds = 2000;

        /// <summary>
        /// Null before OnStart and again after OnStop; the null-conditional calls let OnStop run
        /// even when OnStart failed before the host was created.
        /// </summary>
        private ServiceHost _host;
        private LicenseFileGuard _licenseGuard;
        private LogRetentionSweeper _logSweeper;

        /// <summary>
        /// Guards _watchedDevice and _deviceWatchTimer, which are touched from the WCF notification
        /// thread, thread-pool timer callbacks and the service control thread.
        /// </summary>
        private readonly object _watchLock = new object();
        private Timer _deviceWatchTimer;
        /// <summary>
        /// The most recent device logon being watched; null means no watch is active, and
        /// WatchDevice compares it by reference to notice that it was replaced or cleared.
        /// </summary>
        private LoggedOnDeviceEventArgs _watchedDevice;

        public NorteRelWinLogonStandaloneService()
        {
            ServiceName = "NorteRelWinLogonStandaloneService";
            CanStop = true;
            // Without this flag the service control manager never calls OnSessionChange, so no
            // session events would be logged and logoff or lock would not end the device watch.
            CanHandleSessionChangeEvent = true;
        }

        public static void Main()
        {
            ServiceBase.Run(new NorteRelWinLogonStandaloneService());
        }

        protected override void OnStart(string[] args)
        {
            // The log4net config path is relative to the exe folder (services start in System32).
            Directory.SetCurrentDirectory(Path.GetDirectoryName(typeof(NorteRelWinLogonStandaloneService).Assembly.Location));
            log4net.Config.XmlConfigurator.Configure(new FileInfo(@"Conf\Log4net.Config.xml"));
            logger.Info(string.Format("Start. (ver.{0})", typeof(NorteRelWinLogonStandaloneService).Assembly.GetName().Version));

            // The folder is secured before the token is written because the token file relies on
            // the folder's ACL, as the note on GenerateAdminApiToken describes.
            DataDirectorySecurity.EnsureSecured(StandalonePathConst.BaseDir);
            GenerateAdminApiToken();
            SettingsFileLocker.Acquire();

            _licenseGuard = new LicenseFileGuard();
            _licenseGuard.Start();
            _logSweeper = new LogRetentionSweeper();
            _logSweeper.Start();

            // Subscribed before the host opens, so a device logon reported by the first client
            // call is not missed.
            StandaloneWcfServiceImpl.LoggedOnByDevice += OnLoggedOnByDevice;

            // The client uses the base address itself, so the endpoint's relative address is "".
            _host = new ServiceHost(typeof(StandaloneWcfServiceImpl), new Uri(StandaloneWcfServiceConst.ServiceBaseAddress));
            _host.AddServiceEndpoint(typeof(IStandaloneWcfService), StandaloneWcfServiceConst.Binding, "");
            _host.Open();
            logger.Info("WCF service opened. address=" + StandaloneWcfServiceConst.ServiceBaseAddress);

            // The secure-mode setting and the license state are read once here, only to record
            // them in the start entry.
            NorteRelEventLogger.WriteServiceStarted(StandaloneSettingDefine.Load().IsSecureModeEnabled,
                LicenseValidator.Check().GetEventStateText());
        }

        protected override void OnStop()
        {
            // Unsubscribing first keeps a late notification from starting a new watch after
            // StopDeviceWatch has cleared it.
            StandaloneWcfServiceImpl.LoggedOnByDevice -= OnLoggedOnByDevice;
            StopDeviceWatch();

            // Close shuts the host down gracefully; if that throws, Abort tears it down at once so
            // that stopping can still continue.
            try
            {
                _host?.Close();
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to close the WCF service, aborting.", ex);
                _host?.Abort();
            }
            _host = null;

            // The sweeper and the guard are disposed and the settings lock is released even when
            // closing the host failed.
            _logSweeper?.Dispose();
            _licenseGuard?.Dispose();
            SettingsFileLocker.Release();

            NorteRelEventLogger.WriteServiceStopped();
            logger.Info("Stop.");
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            try
            {
                int sessionId = changeDescription.SessionId;
                string sid = SessionUserSidResolver.TryGet((uint)sessionId);
                // When the account name cannot be resolved, the SID itself is logged as the user
                // name.
                string userName = StandaloneWcfServiceImpl.TryResolveAccountNameFromSid(sid) ?? sid;
                // Session change reasons not listed here, such as remote connect or disconnect,
                // are ignored.
                switch (changeDescription.Reason)
                {
                    case SessionChangeReason.SessionLogon:
                        NorteRelEventLogger.WriteSessionLogon(userName, sessionId, sid);
                        break;
                    case SessionChangeReason.SessionLogoff:
                        // Ends the watch so that pulling the key after logoff does not disconnect
                        // whichever session is then on the console.
                        StopDeviceWatch();
                        NorteRelEventLogger.WriteSessionLogoff(userName, sessionId, sid);
                        break;
                    case SessionChangeReason.SessionLock:
                        // A locked session needs no removal lock; the next logon notifies again.
                        StopDeviceWatch();
                        NorteRelEventLogger.WriteSessionLock(userName, sessionId, sid);
                        break;
                    case SessionChangeReason.SessionUnlock:
                        NorteRelEventLogger.WriteSessionUnlock(userName, sessionId, sid);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so a failing SID lookup or event log write
                // does not escape to ServiceBase.
                logger.Warn("OnSessionChange failed. reason=" + changeDescription.Reason, ex);
            }
        }

        /// <summary>
        /// A new token on every start; the data folder's ACL (SYSTEM and Administrators only) is
        /// inherited by the file, so only elevated processes can read it.
        /// </summary>
        private static void GenerateAdminApiToken()
        {
            // 32 random bytes become a 44-character Base64 string: 11 groups of 4 characters, the
            // last one with one '=' pad.
            byte[] buffer = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(buffer);
            }
            // WriteAllText overwrites the file, so each start replaces the token of any earlier
            // run.
            File.WriteAllText(StandalonePathConst.AdminApiTokenFile, Convert.ToBase64String(buffer), Encoding.ASCII);
        }

        #region Lock on device removal

        /// <summary>Watch the key of the latest device logon while IsRemoveLockEnabled is on</summary>
        private void OnLoggedOnByDevice(object sender, LoggedOnDeviceEventArgs e)
        {
            // The setting is reloaded on every notification, so turning it on or off takes effect
            // at the next device logon, and logons with no device key are ignored.
            if (string.IsNullOrEmpty(e.DeviceKey) || !StandaloneSettingDefine.Load().IsRemoveLockEnabled)
            {
                return;
            }
            lock (_watchLock)
            {
                // A newer logon replaces the watched device, and the existing timer keeps running,
                // so at most one timer exists.
                _watchedDevice = e;
                if (_deviceWatchTimer == null)
                {
                    // The first check runs 2000 ms after the logon and then every 2000 ms on a
                    // thread-pool thread.
                    _deviceWatchTimer = new Timer(_ => WatchDevice(), null, DeviceWatchIntervalMilliseconds, DeviceWatchIntervalMilliseconds);
                }
            }
            logger.Info($"Started watching the device key for removal. DeviceKey={e.DeviceKey}, AccountName={e.AccountName}");
        }

        private void StopDeviceWatch()
        {
            lock (_watchLock)
            {
                _watchedDevice = null;
                // Disposing the timer does not wait for a callback that is already running; that
                // callback then sees _watchedDevice as null at its second check and returns.
                _deviceWatchTimer?.Dispose();
                _deviceWatchTimer = null;
            }
        }

        private void WatchDevice()
        {
            // A snapshot is taken under the lock, and the device check runs outside it, so HID
            // enumeration never blocks notifications or StopDeviceWatch.
            LoggedOnDeviceEventArgs device;
            lock (_watchLock)
            {
                device = _watchedDevice;
            }
            if (device == null)
            {
                return;
            }

            try
            {
                // The key is still present, so the watch continues and the timer fires again.
                if (Fido2HidDeviceUtils.IsExistsDeviceKey(device.DeviceKey))
                {
                    return;
                }
                // The second check under the lock keeps a removal from locking the console after a
                // newer logon or a logoff has replaced or cleared the watch.
                lock (_watchLock)
                {
                    // Another notification or a logoff came in meanwhile.
                    if (_watchedDevice != device)
                    {
                        return;
                    }
                }
                // The watch is stopped before the session is disconnected, so the removal is acted
                // on only once.
                StopDeviceWatch();

                // The key is at the machine, so the console session is the one to lock. A service
                // runs in session 0 and cannot call LockWorkStation: disconnecting the session
                // brings the console back to the logon screen.
                uint sessionId = WTSGetActiveConsoleSessionId();
                // IntPtr.Zero names the local server, and bWait false returns without waiting for
                // the disconnect to finish. If no console session is attached, the session ID is
                // 0xFFFFFFFF, the call fails, and the exception below logs the failure.
                if (!WTSDisconnectSession(IntPtr.Zero, sessionId, false))
                {
                    // GetLastWin32Error gives the failing call's code because the import sets
                    // SetLastError = true.
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                NorteRelEventLogger.WriteAutoLockByDeviceRemoval(device.AccountName, (int)sessionId,
                    device.AuthenticatorName, device.DeviceKey, SessionUserSidResolver.TryGet(sessionId));
                logger.Info($"Locked the session because the device was removed. SessionId={sessionId}, DeviceKey={device.DeviceKey}");
            }
            catch (Exception ex)
            {
                // The watch has already been stopped at this point, so a failed disconnect is not
                // retried until the next device logon.
                logger.Warn($"Failed to lock the session on device removal. DeviceKey={device.DeviceKey}", ex);
            }
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSDisconnectSession(IntPtr hServer, uint sessionId, bool bWait);

        #endregion
    }
}
