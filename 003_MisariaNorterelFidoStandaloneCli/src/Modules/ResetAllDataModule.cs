/*
 * Resets stored data by deleting everything under a fixed folder in the machine-wide application
 * data directory, except a direct "logs" subfolder. Subdirectories are removed recursively first,
 * then loose files. Each removal goes through a helper that tries up to three times, pausing one
 * second between tries. A helper that runs out of tries only logs, so Execute still returns 0. It
 * returns 99 only when an exception escapes outside the helpers, such as enumeration failing.
 */
using System.IO;
using log4net;

namespace Misaria.Norterel.FidoStandalone.Cli.Modules
{
    class ResetAllDataModule
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(ResetAllDataModule));

        /// <summary>
        /// Resolved once per process as two levels below CommonApplicationData, which is
        /// C:\ProgramData on a default Windows install.
        /// </summary>
        private static readonly string BaseDir = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
            "NorteRel", "FidoStandalone");

        public int Execute(string[] args, TextWriter stdout, TextWriter stderr)
        {
            logger.Info("Start ResetAllDataModule. baseDir=" + BaseDir);

            try
            {
                // A missing folder counts as success, so a second reset also returns 0.
                if (!Directory.Exists(BaseDir))
                {
                    logger.Info("BaseDir does not exist, nothing to delete.");
                    return 0;
                }

                // サブディレクトリごと削除（logs は除外）
                foreach (string dir in Directory.EnumerateDirectories(BaseDir))
                {
                    // Only a direct child named "logs" is kept; files directly in the base folder
                    // are all removed.
                    if (Path.GetFileName(dir).Equals("logs", System.StringComparison.OrdinalIgnoreCase))
                    {
                        logger.Info("Skip logs dir: " + dir);
                        continue;
                    }
                    // The recursive delete takes everything inside the subdirectory with it.
                    DeleteDirectoryWithRetry(dir);
                }

                // 直下のファイルを削除
                foreach (string file in Directory.EnumerateFiles(BaseDir))
                {
                    DeleteFileWithRetry(file);
                }
            }
            catch (System.Exception ex)
            {
                logger.Warn("ResetAllDataModule failed.", ex);
                stderr.WriteLine("ResetAllDataModule failed.");
                return 99;
            }

            logger.Info("Finish ResetAllDataModule.");
            return 0;
        }

        private void DeleteDirectoryWithRetry(string dir)
        {
            // Attempts run for i = 0, 1, 2, and the sleep follows only the first two failures. A
            // directory that never deletes therefore costs about 2 seconds before the method
            // returns, with only log entries to show it.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    Directory.Delete(dir, true);
                    logger.Info("Deleted dir: " + dir);
                    break;
                }
                catch (System.Exception ex)
                {
                    logger.Warn(string.Format("Delete dir failed (attempt {0}). dir={1}", i + 1, dir), ex);
                    if (i < 2)
                        System.Threading.Thread.Sleep(1000);
                }
            }
        }

        private void DeleteFileWithRetry(string file)
        {
            // Uses the same three-try pattern as DeleteDirectoryWithRetry. File.Delete does not
            // throw for a missing file, so a file removed in the meantime counts as deleted.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    File.Delete(file);
                    logger.Info("Deleted file: " + file);
                    break;
                }
                catch (System.Exception ex)
                {
                    logger.Warn(string.Format("Delete file failed (attempt {0}). file={1}", i + 1, file), ex);
                    if (i < 2)
                        System.Threading.Thread.Sleep(1000);
                }
            }
        }
    }
}
