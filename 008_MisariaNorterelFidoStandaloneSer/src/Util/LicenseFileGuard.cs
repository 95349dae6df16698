namespace Misaria.Norterel.FidoStandalone.Service.Util
{
    using System;
    using System.IO;
    using System.Threading;
    using log4net;
    using Misaria.Norterel.FidoStandalone.Common.Define;
    using Misaria.Norterel.FidoStandalone.Common.License;
    using Misaria.Norterel.FidoStandalone.Common.Logging;

    /// <summary>
    /// Monitoring of license.slcx replacement
    ///
    /// - Checks / backs up at service startup (Start)
    /// - Performs license validity check during file Changed / Created / Renamed (with debounce)
    ///     - If valid: Treat as replacement (if content changed only) and update the backup
    ///     - If invalid (tampering, etc.): Restore from the backup and log the fact
    /// - Ignores deletions (deletion cannot be distinguished from intentional deletion, so not subject to restore)
    /// - All operations are exception-safe (do not affect the service)
    /// </summary>
    internal sealed class LicenseFileGuard : IDisposable
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(LicenseFileGuard));

        /// <summary>Debounce for continuous events in the editor (3 seconds)</summary>
        private const int DebounceMilliseconds = 3000;

        private FileSystemWatcher _watcher;
        private System.Threading.Timer _debounceTimer;
        private readonly object _checkLock = new object();
        private bool _disposed;

        /// <summary>
        /// Startup (no-op if the directory or file does not exist). Does not fail the service even if exceptional.
        /// </summary>
        public void Start()
        {
            // Update the backup at startup (if the existing license is valid): initial backup + catch up on valid replacement while stopped.
            // Reason: When the service is installed fresh, license.slcx may not exist, and the restore function
            // would not be able to recover to a pre-replacement state if tampered before the first startup.
            try
            {
                EnsureBackupOnStart();
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to update the license backup at startup.", ex);
            }

            try
            {
                // Ensure the directory exists
                Directory.CreateDirectory(StandalonePathConst.BaseDir);

                // Created disarmed (both due times Infinite) so that it fires only after
                // ScheduleCheck arms it; each call re-arms it as a one-shot.
                _debounceTimer = new System.Threading.Timer(
                    _ => CheckNow(),
                    null,
                    Timeout.Infinite,
                    Timeout.Infinite);

                // The watcher is created after the startup backup, so a copy made by
                // EnsureBackupOnStart never raises an event here.
                _watcher = new FileSystemWatcher(StandalonePathConst.BaseDir)
                {
                    // Watch only license.slcx
                    Filter = Path.GetFileName(StandalonePathConst.LicenseFile),
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime
                };

                // Every event only pushes the timer back, so a burst of writes within 3000 ms
                // leads to a single CheckNow about 3 s after the last event.
                _watcher.Changed += (s, e) => ScheduleCheck();
                _watcher.Created += (s, e) => ScheduleCheck();
                _watcher.Renamed += (s, e) => ScheduleCheck();
                // Deletions are logged only and not restored (avoid losing track of intentional deletions / false positives)
                _watcher.Deleted += (s, e) => { logger.Info("license.slcx was deleted. Not restoring because it is indistinguishable from an intentional removal."); };

                // Events start only from this point; a change made between the startup backup and
                // this line goes unseen until the next event.
                _watcher.EnableRaisingEvents = true;
                logger.Info("Started license file monitoring.");
            }
            catch (Exception ex)
            {
                logger.Error("Failed to start license file monitoring.", ex);
            }
        }

        public void Dispose()
        {
            // A second Dispose returns early; the flag is also read by the timer and watcher
            // callbacks to stop late work.
            if (_disposed) return;
            _disposed = true;

            try { _watcher?.Dispose(); } catch { /* Ignore */ }
            try { _debounceTimer?.Dispose(); } catch { /* Ignore */ }
        }

        /// <summary>Postpone the check with the debounce timer (allow continuous file events to settle)</summary>
        private void ScheduleCheck()
        {
            if (_disposed) return;
            try
            {
                // Change resets a pending due time, which is what gives the debounce: only the
                // last event in a burst counts.
                _debounceTimer?.Change(DebounceMilliseconds, Timeout.Infinite);
            }
            catch (ObjectDisposedException)
            {
                // Ignore during disposal
            }
        }

        /// <summary>
        /// Update the backup at startup if the existing license is valid (no-op if invalid)
        /// </summary>
        private void EnsureBackupOnStart()
        {
            LicenseCheckResult result = LicenseValidator.Check();
            // A backup is written only from an operational license, so a tampered file present at
            // startup never replaces a good backup.
            if (!result.IsOperational)
            {
                logger.Info("Not updating the backup because the license is not operational at startup. Status=" + result.Status);
                return;
            }

            // A missing license or backup makes FilesEqual return false; if the license is
            // missing, the copy below throws and Start logs it as a warning.
            if (FilesEqual(StandalonePathConst.LicenseFile, StandalonePathConst.LicenseBackupFile))
            {
                return; // No content change
            }

            File.Copy(StandalonePathConst.LicenseFile, StandalonePathConst.LicenseBackupFile, overwrite: true);
            logger.Info("Updated the license backup at startup. LicenseId=" + result.License?.LicenseId);
        }

        private void CheckNow()
        {
            if (_disposed) return;

            // Timer callbacks can overlap if a check runs longer than the debounce; the lock makes
            // checks and the copies they make run one at a time.
            lock (_checkLock)
            {
                try
                {
                    if (!File.Exists(StandalonePathConst.LicenseFile))
                    {
                        // Deletion is not subject to restore (handled in Deleted event, but also a safeguard here)
                        logger.Info("The license file does not exist (deletion is not subject to restore).");
                        return;
                    }

                    LicenseCheckResult result = LicenseValidator.Check();

                    // An initial-deployment event without a license file would not normally reach here (returns earlier because the file does not exist)
                    if (result.Status == LicenseStatus.NotConfigured)
                    {
                        return;
                    }

                    // Writing the backup does not touch license.slcx, so this branch does not
                    // re-trigger the watcher; the equality test also keeps repeated events from
                    // rewriting the backup and logging again.
                    if (result.IsOperational)
                    {
                        // Valid → Treat as a legitimate replacement. Update the backup only if there is a content change (avoid recursion even with debounce).
                        if (FilesEqual(StandalonePathConst.LicenseFile, StandalonePathConst.LicenseBackupFile))
                        {
                            return;
                        }

                        File.Copy(StandalonePathConst.LicenseFile, StandalonePathConst.LicenseBackupFile, overwrite: true);
                        LicenseDefine license = result.License;
                        logger.Info("Detected a valid replacement of the license file. LicenseId=" + license?.LicenseId + ", Status=" + result.Status);
                        NorteRelEventLogger.WriteLicenseFileUpdated(
                            license?.LicenseId,
                            license?.GetEventTypeText(),
                            license?.CustomerName,
                            license?.ExpiresAt,
                            license?.MachineCodes.Count ?? 0,
                            license?.IsTemporary ?? false);
                    }
                    else
                    {
                        // Invalid (tampering, corruption, etc.) → Restore from the backup and log
                        string reason = result.GetEventReasonText();

                        // The backup is validated before restoring so a corrupt or missing backup
                        // is never copied over the current file.
                        LicenseCheckResult backupResult = LicenseValidator.Check(StandalonePathConst.LicenseBackupFile);
                        if (backupResult.IsOperational)
                        {
                            // This copy writes license.slcx and raises another watcher event; the
                            // next check finds a valid file equal to the backup and returns
                            // without logging.
                            File.Copy(StandalonePathConst.LicenseBackupFile, StandalonePathConst.LicenseFile, overwrite: true);
                            logger.Warn("Detected an invalid license file and restored it from the backup. Reason=" + reason + ", RestoredLicenseId=" + backupResult.License?.LicenseId);
                            NorteRelEventLogger.WriteLicenseFileInvalidRestored(reason, backupResult.License?.LicenseId);
                        }
                        else
                        {
                            logger.Warn("Detected an invalid license file, but no restorable backup is available. Reason=" + reason + ", BackupStatus=" + backupResult.Status);
                            NorteRelEventLogger.WriteLicenseFileInvalidNotRestored(reason);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn("An exception occurred during the license file monitoring check.", ex);
                }
            }
        }

        /// <summary>Compare whether the content of two files matches (false if not found)</summary>
        private static bool FilesEqual(string pathA, string pathB)
        {
            try
            {
                // A missing file counts as a difference, so the callers copy when the backup does
                // not exist yet.
                if (!File.Exists(pathA) || !File.Exists(pathB)) return false;

                byte[] a = ReadAllBytesShared(pathA);
                byte[] b = ReadAllBytesShared(pathB);
                if (a.Length != b.Length) return false;
                for (int i = 0; i < a.Length; i++)
                {
                    if (a[i] != b[i]) return false;
                }
                return true;
            }
            catch (Exception)
            {
                // Any read failure is treated as "different", which leads callers to copy rather
                // than skip.
                return false;
            }
        }

        /// <summary>Read with share (avoid conflict with concurrent writers)</summary>
        private static byte[] ReadAllBytesShared(string path)
        {
            // Sharing Write and Delete lets the read succeed while an editor still holds the file
            // open for writing.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var ms = new MemoryStream())
            {
                fs.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
