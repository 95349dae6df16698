using Misaria.Norterel.FidoStandalone.Common.Define;
using TestSupport;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

// The stores share one data folder (StandalonePathConst.BaseDir), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FidoStandaloneCommon.Tests
{
    /// <summary>
    /// Points Mono's file-backed registry and its event log at temp folders, and keeps the data
    /// files a test touches under BaseDir (/usr/share/NorteRel/FidoStandalone on Mono) as they were.
    /// </summary>
    internal static class TestEnv
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "FidoStandaloneCommon.Tests");
        public static readonly string RegistryDir = Path.Combine(Root, "registry");
        public static readonly string EventLogDir = Path.Combine(Root, "eventlog");

        static TestEnv()
        {
            // left over from the previous run
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            Directory.CreateDirectory(RegistryDir);
            Directory.CreateDirectory(EventLogDir);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryDir);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogDir);
        }

        public static void Init() { }

        public static string NewTempDir()
        {
            var dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Moves the given files/folders aside; Dispose deletes what the test left and puts them back.</summary>
        public static IDisposable Preserve(params string[] paths) => new Preserved(paths);
    }
}
