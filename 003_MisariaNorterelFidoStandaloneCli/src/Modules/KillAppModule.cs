/*
 * Finds running processes whose main module file name matches a fixed list of executable names and
 * terminates each one, skipping the current process. Execute walks the list and pulls matches
 * lazily from GetProcessesByFileName, which scans every process and hands each match to the
 * caller, so the caller must dispose every Process it receives. The exit code is 0 when the scan
 * completes, even if nothing matched or some kills failed, and 99 when an exception escapes the
 * loop.
 */
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using log4net;

namespace Misaria.Norterel.FidoStandalone.Cli.Modules
{
    class KillAppModule
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(KillAppModule));

        public int Execute(string[] args, TextWriter stdout, TextWriter stderr)
        {
            logger.Info("Start KillAppModule.");

            try
            {
                string[] targets = new string[] { "FidoStandaloneAdministrateTool.exe" };
                int selfPid;
                // The Process handle is only needed for its Id, so it is disposed right away.
                using (Process currPs = Process.GetCurrentProcess())
                {
                    selfPid = currPs.Id;
                }

                foreach (string targetFileName in targets)
                {
                    foreach (Process ps in GetProcessesByFileName(targetFileName))
                    {
                        using (ps)
                        {
                            // 自プロセス（FidoStandaloneCliTool.exe）はkill対象外
                            if (ps.Id == selfPid)
                                continue;

                            try
                            {
                                ps.Kill();
                                // Waits at most 3000 ms for the process to end; the return value
                                // is not checked, so the log line below is written either way.
                                ps.WaitForExit(3000);
                                logger.Info(string.Format("Killed: {0} (pid={1})", targetFileName, ps.Id));
                            }
                            catch (System.Exception ex)
                            {
                                // A failed kill is logged and the loop moves on to the next match
                                // instead of aborting the command.
                                logger.Warn(string.Format("Kill failed. pid={0}", ps.Id), ex);
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                logger.Warn("KillAppModule failed.", ex);
                stderr.WriteLine("KillAppModule failed.");
                return 99;
            }

            logger.Info("Finish KillAppModule.");
            return 0;
        }

        /// <summary>
        /// As an iterator, nothing runs until it is enumerated. Each yielded Process belongs to the
        /// caller, and non-matching ones are disposed here.
        /// </summary>
        private static IEnumerable<Process> GetProcessesByFileName(string searchFileName)
        {
            searchFileName = searchFileName.ToLower();

            foreach (Process ps in Process.GetProcesses())
            {
                string filePath;
                try
                {
                    // MainModule throws Win32Exception when access is denied and
                    // InvalidOperationException when the process has already exited; both become
                    // an empty path, so that process is skipped.
                    filePath = ps.MainModule.FileName;
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    filePath = "";
                }
                catch (System.InvalidOperationException)
                {
                    filePath = "";
                }

                // Only the file name part is compared, ignoring case, so "C:\X\Tool.EXE" matches
                // "tool.exe" whatever its folder.
                if (filePath.Length > 0 &&
                    System.IO.Path.GetFileName(filePath).Equals(searchFileName,
                        System.StringComparison.OrdinalIgnoreCase))
                {
                    yield return ps;
                }
                else
                {
                    ps.Dispose();
                }
            }
        }
    }
}
