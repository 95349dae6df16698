namespace Misaria.Norterel.FidoStandalone.Service.Util
{
    using System;
    using System.IO;
    using System.Threading;
    using log4net;

    #region Prevent overwriting and deleting settings.json

    /// <summary>
    /// Keeps one read handle open on settings.json for the whole service run so that other
    /// processes cannot change or remove it.
    /// </summary>
    public static class SettingsFileLocker
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(SettingsFileLocker));
        private static readonly object sync = new object();

        /// <summary>Handle that holds the lock (FileShare.Read: only read access allowed, overwrite/delete rejected)</summary>
        private static FileStream lockStream;

        /// <summary>Acquire lock at service startup. If the file does not exist, create it with default values first</summary>
        public static bool Acquire()
        {
            lock (sync)
            {
                // A repeated Acquire keeps the existing handle and reports success, so it never
                // opens a second stream.
                if (lockStream != null)
                {
                    return true;
                }
                try
                {
                    string file = Misaria.Norterel.FidoStandalone.Common.Define.StandalonePathConst.SettingsFile;

                    // Create with default values if settings.json does not exist
                    if (!File.Exists(file))
                    {
                        Misaria.Norterel.FidoStandalone.Common.Define.StandaloneSettingDefine.Save(
                            new Misaria.Norterel.FidoStandalone.Common.Define.StandaloneSettingDefine());
                        logger.Info("settings.json did not exist, so it was created with default values.");
                    }

                    // share=Read: Allow other readers
                    // Reject write / delete via the lock stream (admin operations during runtime must stop the service)
                    lockStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                    logger.Info("Locked settings.json (rejecting overwrite, deletion, and move).");
                    return true;
                }
                catch (Exception ex)
                {
                    logger.Error("Failed to lock settings.json.", ex);
                    // The service keeps running without the lock, and the caller decides what to
                    // do with false.
                    return false;
                }
            }
        }

        /// <summary>Release the lock at service shutdown</summary>
        public static void Release()
        {
            lock (sync)
            {
                if (lockStream == null)
                {
                    return;
                }
                try
                {
                    lockStream.Dispose();
                }
                catch (Exception ex)
                {
                    logger.Warn("Failed to release the settings.json lock.", ex);
                }
                lockStream = null;
                logger.Info("Released the settings.json lock.");
            }
        }

        /// <summary>
        /// Write settings.json while keeping the lock (holder of the lock). After writing, reopen the lock stream to maintain protection.
        /// </summary>
        public static bool WriteUnderLock(string json)
        {
            lock (sync)
            {
                string file = Misaria.Norterel.FidoStandalone.Common.Define.StandalonePathConst.SettingsFile;
                try
                {
                    // Release the lock once (if we update while holding FileShare.Read, our own write will also be rejected)
                    if (lockStream != null)
                    {
                        // Between here and the re-lock, another process could change the file.
                        lockStream.Dispose();
                        lockStream = null;
                    }

                    // Retry a few times on sharing violation with other processes (e.g. a concurrent reader)
                    Exception writeEx = null;
                    // At most three tries with 50 ms between them; only IOException is retried,
                    // and any other exception goes to the outer catch.
                    for (int i = 0; i < 3; i++)
                    {
                        try
                        {
                            // FileMode.Create truncates the file, and FileShare.None keeps readers
                            // out during the write so they never see partial JSON.
                            using (var fs = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None))
                            using (var sw = new StreamWriter(fs, System.Text.Encoding.UTF8))
                            {
                                sw.Write(json);
                            }
                            // Returning here still runs the finally block, so a successful write
                            // is followed by the re-lock.
                            return true;
                        }
                        catch (IOException ex)
                        {
                            writeEx = ex;
                            Thread.Sleep(50);
                        }
                    }
                    logger.Error("Failed to write settings.json.", writeEx);
                    return false;
                }
                catch (Exception ex)
                {
                    logger.Error("Failed to write settings.json.", ex);
                    return false;
                }
                finally
                {
                    // Re-lock in all cases (to maintain lock even on failure)
                    // Re-acquisition is attempted up to a maximum number of times
                    for (int i = 0; i < 5 && lockStream == null; i++)
                    {
                        try
                        {
                            // The same FileShare.Read mode as Acquire, so after a write the
                            // protection matches the one set at startup.
                            lockStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                        }
                        catch (Exception ex)
                        {
                            logger.Warn(string.Format("Failed to re-lock settings.json (attempt {0}).", i + 1), ex);
                            Thread.Sleep(100);
                        }
                    }
                    // Up to five tries about 100 ms apart; if all fail, the file stays unlocked
                    // until Acquire runs again.
                    if (lockStream == null)
                    {
                        logger.Error("Could not re-lock settings.json. It will be re-acquired on service restart.");
                    }
                }
            }
        }
    }

    #endregion
}
