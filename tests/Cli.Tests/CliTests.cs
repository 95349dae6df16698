/*
 * Runs the command-line tool under mono as a separate process and checks its exit codes, its error
 * text and what it does to files and to other processes. Run builds the mono command line from the
 * test assembly's base directory, captures stderr and waits for the exit code; each test calls it
 * one or more times and then inspects the outcome. The reset test works in the machine-wide data
 * folder under the common application data path, not in a temporary one.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Cli.Tests
{
    /// <summary>Runs FidoStandaloneCliTool.exe as its own process, as an operator would.</summary>
    public class CliTests
    {
        private static readonly string BaseDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorteRel", "FidoStandalone");

        private static int Run(string args, out string stderr)
        {
            var psi = new ProcessStartInfo("mono",
                "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FidoStandaloneCliTool.exe") + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };
            // MONO_IOMAP=all makes Mono match file paths without regard to letter case and treat
            // backslashes as separators.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var p = Process.Start(psi))
            {
                stderr = p.StandardError.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        [Fact]
        public void NoArgumentPrintsUsageAndUnknownWordFails()
        {
            Assert.Equal(1, Run("", out string usage));
            Assert.Contains("Usage: FidoStandaloneCliTool.exe <command>", usage);
            Assert.Equal(1, Run("format_disk", out string unknown));
            Assert.Contains("Unknown command: format_disk", unknown);
        }

        [Fact]
        public void KillAppEndsAdministrateToolProcesses()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string fake = Path.Combine(dir, "FidoStandaloneAdministrateTool.exe");
            // The sleep binary, copied under the administrate tool's file name, runs for 60
            // seconds, so an exit within the 5-second wait shows that KILL_APP ended it.
            File.Copy("/bin/sleep", fake);
            using (var target = Process.Start(new ProcessStartInfo(fake, "60") { UseShellExecute = false }))
            {
                Assert.Equal(0, Run("KILL_APP", out _));
                Assert.True(target.WaitForExit(5000));
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ResetAllDataKeepsOnlyLogs()
        {
            Directory.CreateDirectory(Path.Combine(BaseDir, "logs"));
            Directory.CreateDirectory(Path.Combine(BaseDir, "credentials"));
            File.WriteAllText(Path.Combine(BaseDir, "credentials", "u.cred.enc"), "x");
            File.WriteAllText(Path.Combine(BaseDir, "settings.json"), "{}");

            Assert.Equal(0, Run("reset_all_data", out _));

            Assert.True(Directory.Exists(Path.Combine(BaseDir, "logs")));
            Assert.False(Directory.Exists(Path.Combine(BaseDir, "credentials")));
            Assert.False(File.Exists(Path.Combine(BaseDir, "settings.json")));
        }
    }
}
