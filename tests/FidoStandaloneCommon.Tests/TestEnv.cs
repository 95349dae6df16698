using Misaria.Norterel.FidoStandalone.Common.Define;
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

        private sealed class Preserved : IDisposable
        {
            private readonly List<KeyValuePair<string, string>> _moved = new List<KeyValuePair<string, string>>();
            private readonly string[] _paths;
            private static readonly string NorteRelDir = Path.GetDirectoryName(StandalonePathConst.BaseDir);
            private readonly bool _norteRelDirExisted = Directory.Exists(NorteRelDir);

            public Preserved(string[] paths)
            {
                _paths = paths;
                foreach (var p in paths)
                {
                    // A sibling name keeps the move on the same file system.
                    var aside = p + ".test-aside-" + Guid.NewGuid().ToString("N");
                    if (File.Exists(p)) { File.Move(p, aside); _moved.Add(new KeyValuePair<string, string>(p, aside)); }
                    else if (Directory.Exists(p)) { Directory.Move(p, aside); _moved.Add(new KeyValuePair<string, string>(p, aside)); }
                }
            }

            public void Dispose()
            {
                foreach (var p in _paths)
                {
                    if (File.Exists(p)) File.Delete(p);
                    else if (Directory.Exists(p)) Directory.Delete(p, true);
                }
                foreach (var kv in _moved)
                {
                    if (Directory.Exists(kv.Value)) Directory.Move(kv.Value, kv.Key);
                    else File.Move(kv.Value, kv.Key);
                }
                if (!_norteRelDirExisted)
                {
                    foreach (var dir in new[] { StandalonePathConst.BaseDir, NorteRelDir })
                    {
                        if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir);
                    }
                }
            }
        }
    }
}
