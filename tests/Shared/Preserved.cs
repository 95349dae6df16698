/*
 * Moves data files or folders out of the way for a test and restores them afterwards. The
 * constructor renames each existing path to a sibling "aside" name; Dispose first deletes whatever
 * the test left at the original paths, then moves every aside copy back. If BaseDir's parent
 * folder did not exist at construction, Dispose also removes BaseDir and that parent once they are
 * empty.
 */
using Misaria.Norterel.FidoStandalone.Common.Define;
using System;
using System.Collections.Generic;
using System.IO;

namespace TestSupport
{
    /// <summary>Moves the given data files/folders aside; Dispose deletes what the test left and puts them back.</summary>
    internal sealed class Preserved : IDisposable
    {
        /// <summary>
        /// Pairs of original path and aside path, only for paths that existed.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _moved = new List<KeyValuePair<string, string>>();
        private readonly string[] _paths;
        private static readonly string NorteRelDir = Path.GetDirectoryName(StandalonePathConst.BaseDir);
        /// <summary>
        /// Read once, when the instance is created, before the test can create the folder.
        /// </summary>
        private readonly bool _norteRelDirExisted = Directory.Exists(NorteRelDir);

        public Preserved(params string[] paths)
        {
            _paths = paths;
            foreach (var p in paths)
            {
                // A sibling name keeps the move on the same file system.
                var aside = p + ".test-aside-" + Guid.NewGuid().ToString("N");
                // A path that exists as neither file nor folder is not recorded, but Dispose still
                // deletes whatever the test creates there.
                if (File.Exists(p)) { File.Move(p, aside); _moved.Add(new KeyValuePair<string, string>(p, aside)); }
                else if (Directory.Exists(p)) { Directory.Move(p, aside); _moved.Add(new KeyValuePair<string, string>(p, aside)); }
            }
        }

        public void Dispose()
        {
            // Deleting first frees each original name so the moves back cannot collide.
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
                // BaseDir is checked before its parent, so removing an empty BaseDir can leave the
                // parent empty too.
                foreach (var dir in new[] { StandalonePathConst.BaseDir, NorteRelDir })
                {
                    if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir);
                }
            }
        }
    }
}
