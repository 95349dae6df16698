/*
 * Stores the machine's single recovery-code set in the file at
 * StandalonePathConst.RecoveryCodesFile, as indented JSON passed through DpapiUtils.Protect. Load,
 * Save and MarkUsed all run under one static lock. Because C# locks are re-entrant, MarkUsed can
 * call Load and Save while already holding it, so its read, change and write form one step for
 * callers in this process. A missing file means no codes are issued, and saving null deletes the
 * file.
 */
using log4net;
using Misaria.Norterel.FidoStandalone.Common.Define;
using Misaria.Norterel.FidoStandalone.Common.Security;
using System;
using System.Linq;
using System.IO;
using System.Text;
using Newtonsoft.Json;


namespace Misaria.Norterel.FidoStandalone.Common.Store
{
    public static class MachineRecoveryCodeStore
    {
        private static readonly ILog logger =
            LogManager.GetLogger(typeof(MachineRecoveryCodeStore));

        /// <summary>
        /// One lock for every member, so file reads and writes by callers in this process never
        /// interleave.
        /// </summary>
        private static readonly object _fileLock = new object();

        /// <summary>null = ファイルなし（未発行）。</summary>
        public static StandaloneRecoveryCodes Load()
        {
            lock (_fileLock)
            {
                var path = StandalonePathConst.RecoveryCodesFile;
                // No file is the normal not-yet-issued state; a file that fails to read, unprotect
                // or parse is logged and also reported as null, so IsIssued then returns false.
                if (!File.Exists(path))
                    return null;
                try
                {
                    var encBuf = File.ReadAllBytes(path);
                    var decBuf = DpapiUtils.Unprotect(encBuf);
                    var json   = Encoding.UTF8.GetString(decBuf);
                    return JsonConvert.DeserializeObject<StandaloneRecoveryCodes>(json);
                }
                catch (Exception ex)
                {
                    logger.Warn("Failed to load the recovery code file", ex);
                    return null;
                }
            }
        }

        /// <summary>
        /// <para>null 指定でファイル削除（全無効化）。</para> 
        /// </summary>
        /// <param name="codes"></param>
        public static void Save(StandaloneRecoveryCodes codes)
        {
            lock (_fileLock)
            {
                var path = StandalonePathConst.RecoveryCodesFile;
                Directory.CreateDirectory(StandalonePathConst.BaseDir);

                // Null revokes everything by deleting the file; no empty file is written, so a
                // later Load returns null.
                if (codes == null)
                {
                    if (File.Exists(path)) File.Delete(path);
                    logger.Info("Deleted the recovery code file (all codes revoked)");
                    return;
                }

                var json   = JsonConvert.SerializeObject(codes, Formatting.Indented);
                var encBuf = DpapiUtils.Protect(Encoding.UTF8.GetBytes(json));

                using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                    fs.Write(encBuf, 0, encBuf.Length);

                logger.Info($"Saved the recovery code file. count={codes.Codes?.Count ?? 0}");
            }
        }

        public static bool MarkUsed(string codeId, DateTime usedAt,
                                    string usedFromClient, string usedByUserId)
        {
            lock (_fileLock)
            {
                var codes = Load();
                if (codes?.Codes == null) return false;

                // Matches the first code with this Id; marking a code that was already used
                // overwrites its earlier use details.
                var entry = codes.Codes.FirstOrDefault(c => c.Id == codeId);
                if (entry == null) return false;

                entry.UsedAt         = usedAt;
                entry.UsedFromClient = usedFromClient;
                entry.UsedByUserId   = usedByUserId;
                Save(codes);
                return true;
            }
        }

        public static bool IsIssued()
        {
            return Load() != null;
        }
    }
}
