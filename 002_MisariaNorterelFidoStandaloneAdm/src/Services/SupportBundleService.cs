/*
 * Packs every file under StandalonePathConst.BaseDir, recursively, into a new zip at a path the
 * caller chooses, and adds a manifest.txt describing the machine, license state, included files
 * and collection errors. Collect opens the output and EnumerateAndAdd copies the files, appending
 * a FileEntry for each success. WriteManifest runs last so it sees both final lists. A failure on
 * a single file or a missing directory goes into the result's Errors list and collection
 * continues. An exception that escapes deletes the partial zip and is rethrown, while each
 * manifest helper catches its own exceptions and falls back to a placeholder.
 */
using Misaria.Norterel.FidoStandalone.Common.Define;
using Misaria.Norterel.FidoStandalone.Common.License;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Principal;
using System.Text;

namespace Misaria.Norterel.FidoStandalone.Administrate.Services
{
    /// <summary>
    /// StandalonePathConst.BaseDir 配下の調査用ファイル一式を
    /// 利用者が任意の場所へzipで保存するためのサービス。
    /// </summary>
    public static class SupportBundleService
    {
        private const string ManifestEntryName = "manifest.txt";

        /// <summary>既定のzipファイル名。マシン名・日時付き。</summary>
        public static string GetDefaultFileName()
        {
            // Uses local time in yyyyMMdd-HHmmss form, so names sort by collection time. The
            // machine name is sanitized first, so "A:B" becomes "A_B".
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string machine = SanitizeFileNamePart(Environment.MachineName);
            return "fidostandalone-support-" + machine + "-" + stamp + ".zip";
        }

        /// <summary>
        /// 調査用ファイル一式から収集し、指定したパスに保存する。
        /// </summary>
        public static SupportBundleResult Collect(string outputPath)
        {
            // Paths that are only whitespace are rejected as well, with ArgumentNullException.
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                throw new ArgumentNullException(nameof(outputPath));
            }

            var result = new SupportBundleResult { OutputPath = outputPath };
            string baseDir = StandalonePathConst.BaseDir;
            var included = new List<FileEntry>();

            try
            {
                // FileMode.Create replaces any existing file at the path. FileShare.None keeps
                // other handles off the zip while it is built.
                using (var outputStream = new FileStream(outputPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                using (var zip = new ZipArchive(outputStream, ZipArchiveMode.Create, leaveOpen: false))
                {
                    // A missing base directory is recorded as an error rather than thrown, and the
                    // zip then holds only the manifest.
                    if (Directory.Exists(baseDir))
                    {
                        EnumerateAndAdd(zip, baseDir, included, result.Errors);
                    }
                    else
                    {
                        result.Errors.Add("対象ディレクトリが存在しません: " + baseDir);
                    }

                    // 状況を記録する情報ファイルも入れる
                    WriteManifest(zip, baseDir, included, result.Errors);
                }

                // Read only after both using blocks end, because the archive's central directory
                // is written when the ZipArchive is disposed. An earlier read would give a short
                // length.
                var fileInfo = new FileInfo(outputPath);
                // Counts only files copied successfully; the manifest entry is not included.
                result.FileCount = included.Count;
                result.ArchiveBytes = fileInfo.Length;
                return result;
            }
            catch
            {
                // 失敗して残ったzipを後片付けしておく
                try { if (File.Exists(outputPath)) { File.Delete(outputPath); } } catch { /* 無視 */ }
                // A bare throw keeps the original stack trace; no result is returned on this path.
                throw;
            }
        }

        private static void EnumerateAndAdd(
            ZipArchive zip,
            string baseDir,
            List<FileEntry> entries,
            List<string> errors)
        {
            IEnumerable<string> filePaths;
            try
            {
                // Only the initial enumeration call is guarded here. A failure records one error
                // and adds no files.
                filePaths = Directory.EnumerateFiles(baseDir, "*", SearchOption.AllDirectories);
            }
            catch (Exception ex)
            {
                errors.Add("ディレクトリ列挙に失敗: " + baseDir + " : " + FormatException(ex));
                return;
            }

            foreach (var filePath in filePaths)
            {
                // Entry names use '/' separators. For example, base C:\Data and file
                // C:\Data\logs\a.txt give logs/a.txt.
                var relative = GetRelativePath(baseDir, filePath).Replace(Path.DirectorySeparatorChar, '/');
                try
                {
                    var entry = zip.CreateEntry(relative, CompressionLevel.Optimal);
                    var lastWriteUtc = File.GetLastWriteTimeUtc(filePath);
                    // The UTC write time is stored with a zero offset so the local time zone does
                    // not shift the entry time.
                    entry.LastWriteTime = new DateTimeOffset(lastWriteUtc, TimeSpan.Zero);

                    // 他のプロセスが書き込み中のファイルも読めるよう、共有モードを緩めて開く
                    long size;
                    using (var src = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    using (var dst = entry.Open())
                    {
                        src.CopyTo(dst);
                        size = src.Length;
                    }

                    // Added only after the copy completes, so the manifest lists only files whose
                    // content was copied.
                    entries.Add(new FileEntry { RelativePath = relative, Size = size, LastWriteUtc = lastWriteUtc });
                }
                catch (Exception ex)
                {
                    // 1ファイルでも開けなくても全体を止めない
                    errors.Add(relative + " : " + FormatException(ex));
                }
            }
        }

        private static void WriteManifest(ZipArchive zip, string baseDir, List<FileEntry> entries, List<string> errors)
        {
            var entry = zip.CreateEntry(ManifestEntryName, CompressionLevel.Optimal);
            // UTF8Encoding(false) writes no byte order mark, and NewLine forces CRLF line ends
            // whatever the platform default is.
            using (var stream = entry.Open())
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n" })
            {
                writer.WriteLine("製品: NorteRel FIDO Logon Standalone");
                writer.WriteLine("バージョン: " + GetProductVersion());
                writer.WriteLine("マシン名: " + Environment.MachineName);
                writer.WriteLine("OS: " + Environment.OSVersion.VersionString);
                writer.WriteLine($"収集日時: {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}");
                writer.WriteLine("収集者: " + GetCurrentUserDescription());
                writer.WriteLine("収集元: " + baseDir);
                writer.WriteLine("マシンコード: " + GetMachineCodeDescription());
                writer.WriteLine("ライセンス状態: " + GetLicenseStateDescription());
                writer.WriteLine();

                writer.WriteLine("== 含まれるファイル ==");
                if (entries.Count == 0)
                {
                    writer.WriteLine("  (なし)");
                }
                else
                {
                    foreach (var file in entries)
                    {
                        // Times are kept in UTC and converted to local time only for display.
                        var modified = file.LastWriteUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
                        writer.WriteLine($"  {file.RelativePath}  ({file.Size} bytes, {modified})");
                    }
                }

                writer.WriteLine();
                writer.WriteLine("== 採取時エラー ==");
                if (errors.Count == 0)
                {
                    writer.WriteLine("  (なし)");
                }
                else
                {
                    foreach (var err in errors)
                    {
                        writer.WriteLine("  " + err);
                    }
                }
            }
        }

        /// <summary>
        /// マシンコード。取得できないときは元の値を添える。
        /// </summary>
        private static string GetMachineCodeDescription()
        {
            try
            {
                var code = MachineCodeProvider.GetMachineCode();
                // When GetMachineCode returns null, the raw value is shown in parentheses instead,
                // or a placeholder if that is null too.
                return code ?? "(取得不可: " + (MachineCodeProvider.GetRawValue() ?? "なし") + ")";
            }
            catch
            {
                return "(不明)";
            }
        }

        /// <summary>ライセンスの判定結果。</summary>
        private static string GetLicenseStateDescription()
        {
            try
            {
                return LicenseValidator.Check().GetEventStateText();
            }
            catch
            {
                return "(不明)";
            }
        }

        private static string GetProductVersion()
        {
            try
            {
                return ProductInfoDefine.ProductVersion;
            }
            catch
            {
                return "(不明)";
            }
        }

        private static string GetCurrentUserDescription()
        {
            try
            {
                var identity = WindowsIdentity.GetCurrent();
                var name = identity?.Name ?? "(unknown)";
                var sid = identity?.User?.Value ?? "(unknown)";
                return name + " (" + sid + ")";
            }
            catch
            {
                return "(不明)";
            }
        }

        private static string GetRelativePath(string baseDir, string path)
        {
            // Trailing separators are trimmed so that "C:\Data\" and "C:\Data" behave alike. The
            // added separator in the StartsWith check stops C:\Data2 from matching C:\Data. Case
            // is ignored.
            var baseFull = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var pathFull = Path.GetFullPath(path);
            if (pathFull.StartsWith(baseFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return pathFull.Substring(baseFull.Length + 1);
            }
            // A path outside the base falls back to its bare file name.
            return Path.GetFileName(path);
        }

        private static string SanitizeFileNamePart(string s)
        {
            // Null or empty names become "PC". Otherwise every character that is invalid in file
            // names is replaced by '_'.
            if (string.IsNullOrEmpty(s))
            {
                return "PC";
            }
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                s = s.Replace(c, '_');
            }
            return s;
        }

        private static string FormatException(Exception ex)
        {
            // Gives error text such as "IOException - message".
            return ex.GetType().Name + " - " + ex.Message;
        }

        public sealed class SupportBundleResult
        {
            public string OutputPath { get; set; }
            public int FileCount { get; set; }
            public long ArchiveBytes { get; set; }
            /// <summary>
            /// Get-only and created empty, so Collect and the helpers add to it directly.
            /// </summary>
            public List<string> Errors { get; } = new List<string>();
        }

        private sealed class FileEntry
        {
            public string RelativePath { get; set; }
            public long Size { get; set; }
            public DateTime LastWriteUtc { get; set; }
        }
    }
}
