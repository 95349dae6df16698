namespace Misaria.Norterel.FidoStandalone.Service.Util
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Threading;
    using log4net;
    using Misaria.Norterel.FidoStandalone.Common.Define;

    /// <summary>
    /// Sweeps log files whose roll date exceeds the retention period.
    ///
    /// Rolled logs carry a date suffix like "StandaloneLog.log.20260514".
    /// Targeting the "*.log.*" pattern keeps "*.log" itself alive.
    ///
    /// Runs every 24 hours (1 minute after startup). Exceptions are ignored and never affect the service.
    /// </summary>
    internal sealed class LogRetentionSweeper : IDisposable
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(LogRetentionSweeper));

        /// <summary>Retention period (days).</summary>
        public const int RetentionDays = 90;

        /// <summary>
        /// The Timer fires first after InitialDelay, then every SweepInterval, for example at 00:01
        /// and every 24 hours after that for a start at midnight.
        /// </summary>
        private static readonly TimeSpan SweepInterval = TimeSpan.FromHours(24);
        private static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(1);

        private Timer _timer;
        private bool _disposed;

        public void Start()
        {
            try
            {
                _timer = new Timer(
                    _ => SweepSafely(),
                    null,
                    InitialDelay,
                    SweepInterval);
                logger.Info($"LogRetentionSweeper started. retentionDays={RetentionDays}");
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to start LogRetentionSweeper (ignored).", ex);
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { _timer?.Dispose(); } catch { /* Ignore */ }
            _timer = null;
        }

        private void SweepSafely()
        {
            try
            {
                // Only the date part is passed, so the threshold does not change with the time of
                // day the sweep runs.
                Sweep(DateTime.Now.Date);
            }
            catch (Exception ex)
            {
                logger.Warn("Log retention sweep failed (ignored).", ex);
            }
        }

        /// <summary>
        /// Actual sweep. Deletes rolled files among "*.log.*" whose
        /// roll date is earlier than (today - retentionDays). today is passed in so the sweep can be tested.
        /// </summary>
        /// <returns>Number of deleted files</returns>
        internal static int Sweep(DateTime today)
        {
            string dir = StandalonePathConst.LogDir;
            if (!Directory.Exists(dir))
            {
                return 0;
            }

            // Example: today 2026-08-12 gives threshold 2026-05-14; a file rolled on 2026-05-13 is
            // deleted, and a file rolled on 2026-05-14 is kept because the comparison is strict.
            DateTime threshold = today.AddDays(-RetentionDays);
            int deleted = 0;
            int failed = 0;

            // Subdirectories are included; the plain "*.log" file does not match because the
            // pattern needs something after ".log.".
            foreach (string path in Directory.GetFiles(dir, "*.log.*", SearchOption.AllDirectories))
            {
                if (!TryGetRolledDate(path, out DateTime rolled))
                {
                    continue; // Not a rolled format, or an undeterminable name: leave it alone
                }
                if (rolled >= threshold)
                {
                    continue; // Within the retention period
                }

                try
                {
                    // A locked or already-removed file is counted as failed and tried again on the
                    // next daily run; one failure does not stop the loop.
                    File.Delete(path);
                    deleted++;
                }
                catch (Exception ex)
                {
                    failed++;
                    logger.Debug($"Failed to delete an old log file (will retry next sweep). file={path}: {ex.Message}");
                }
            }

            // Logs only when something happened, so quiet daily runs leave no entry.
            if (deleted > 0 || failed > 0)
            {
                logger.Info($"Log retention sweep completed. deleted={deleted}, failed={failed}, " +
                            $"retentionDays={RetentionDays}, threshold={threshold:yyyy-MM-dd}");
            }
            return deleted;
        }

        /// <summary>
        /// Extract the roll date from the tail after the last dot.
        /// Conditions: exactly 8 digits (rejects ".log" without tail and ".1"-style numbered backups) + preceding segment ending in ".log" + yyyyMMdd.
        /// Strict parsing treats impossible dates like "20261399" as non-target.
        /// </summary>
        internal static bool TryGetRolledDate(string path, out DateTime date)
        {
            date = default(DateTime);
            string name = Path.GetFileName(path);
            int dot = name.LastIndexOf('.');
            // Also rejects names with no dot or a trailing dot, for example "app.log." with an
            // empty suffix.
            if (dot < 0 || dot == name.Length - 1)
            {
                return false;
            }
            string suffix = name.Substring(dot + 1);
            if (suffix.Length != 8)
            {
                return false;
            }
            // The preceding segment must end with ".log"
            if (!name.Substring(0, dot).EndsWith(".log", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // The invariant culture and exact format keep the result independent of the service
            // account's regional settings.
            return DateTime.TryParseExact(suffix, "yyyyMMdd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }
    }
}
