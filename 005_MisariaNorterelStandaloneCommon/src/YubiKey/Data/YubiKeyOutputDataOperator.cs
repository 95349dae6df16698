/*
 * Keeps the last accepted OTP block on disk and checks new OTPs against it to reject replays. Each
 * instance derives four file names from innerData.Prefix, acquires a global named mutex in its
 * constructor and releases it in Dispose. Validate reads the stored block through
 * GetYubiKeyOutputData, compares the counters of the new OTP and, only on success, rotates the
 * files in WriteYubiKeyOutputData. The flags for broken data that are set while reading decide
 * which files that rotation keeps.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using Misaria.Norterel.Standalone.Common.Environment;
using Misaria.Norterel.Standalone.Common.Util;

namespace Misaria.Norterel.Standalone.Common.YubiKey.Data
{
    public class YubiKeyOutputDataOperator : IDisposable
    {
        static readonly string OutputDataDirPath = EnvironmentUtils.ProgramDataPath + "\\NorteRel\\Standalone\\Setting\\data\\";

        const string OutputDataExt = ".dat";

        readonly string settingFilename;
        readonly string temporarySettingFilename;
        readonly string previousSettingFilename;
        readonly string oldSettingFilename;

        /// <summary>
        /// Current, temporary, previous and old copies share one directory; only current and
        /// previous are read back.
        /// </summary>
        private string settingPath => OutputDataDirPath + settingFilename;
        private string temporarySettingPath => OutputDataDirPath + temporarySettingFilename;
        private string previousSettingPath => OutputDataDirPath + previousSettingFilename;
        private string oldSettingPath => OutputDataDirPath + oldSettingFilename;

        YubiKeyInnerData innerData;

        public YubiKeyOutputDataOperator(YubiKeyInnerData innerData)
        {
            if (innerData == null)
            {
                throw new ArgumentNullException("innerData is null.");
            }

            this.innerData = innerData;

            using (var sha256Algorythm = SHA256.Create())
            {
                // Each name is the uppercase hex SHA-256 of Prefix, or of Prefix plus "_" and the
                // suffix, followed by ".dat"; the temporary file hashes Prefix + "_tmp", and each
                // name has 64 hex characters before the extension.
                Func<string, string> GetFilename = (suffix) =>
                {
                    var bytes = Encoding.UTF8.GetBytes(innerData.Prefix + (suffix == null ? "" : "_" + suffix));
                    return HexUtils.BytesToString(sha256Algorythm.ComputeHash(bytes)) + OutputDataExt;
                };

                this.settingFilename = GetFilename(null);
                this.temporarySettingFilename = GetFilename("tmp");
                this.previousSettingFilename = GetFilename("prev");
                this.oldSettingFilename = GetFilename("old");
            }

            // With the default startMutex the constructor waits here until the mutex is owned; the
            // same thread must later dispose the instance for the release to succeed.
            this.mutexManager = new MutexManager("Global\\NorteRelStandaloneKeyInfoAccess");
        }

        /// <summary>
        /// Set when a stored file was read but failed its decryption checks; never reset, and read
        /// later by WriteYubiKeyOutputData.
        /// </summary>
        bool currentDataBroken = false;
        bool previousDataBroken = false;
        private YubiKeyOutputData GetYubiKeyOutputData(bool allowFirst = false)
        {
            YubiKeyOutputData data = null;

            // Tries the current file and then the previous one; a broken file counts as missing
            // but sets its flag.
            try
            {
                data = GetYubiKeyOutputDataByFilePath(settingPath);
            }
            catch (YubicoOtpException ex)
            {
                currentDataBroken = true;
            }

            if (data == null)
            {
                try
                {
                    data = GetYubiKeyOutputDataByFilePath(previousSettingPath);
                }
                catch (YubicoOtpException ex)
                {
                    previousDataBroken = true;
                }

                // With allowFirst, a fresh block with zero counters stands in when neither file
                // gives data.
                if (data == null
                       && allowFirst)
                {
                    data = new YubiKeyOutputData(innerData);
                }
            }

            return data;
        }

        private YubiKeyOutputData GetYubiKeyOutputDataByFilePath(string path)
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open))
                {
                    try
                    {
                        // The constructor disposes fs after reading it; a bad block throws the OTP
                        // exception, which reaches GetYubiKeyOutputData and sets a flag there.
                        return new YubiKeyOutputData(innerData, fs);
                    }
                    catch (YubicoOtpException)
                    {
                        // データ異常は大きな問題だが全体を止めないように処理する必要があるので再スロー
                        throw;
                    }
                    catch
                    {
                        // データ異常以外は無視
                        return null;
                    }
                }
            }
            catch (FileNotFoundException ex)
            {
                // A missing file or directory means there is no stored data, not an error.
                return null;
            }
            catch (DirectoryNotFoundException ex)
            {
                return null;
            }
        }

        private void WriteYubiKeyOutputData(YubiKeyOutputData newData)
        {
            lock (writeLock)
            {
                // OutputDataDirPath ends in a backslash, so GetDirectoryName returns the directory
                // itself.
                var dir = Path.GetDirectoryName(OutputDataDirPath);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                if (File.Exists(temporarySettingPath))
                {
                    File.Delete(temporarySettingPath);
                }
                // The new block goes to a temporary file first, so the current file is replaced
                // only after the new bytes are fully written.
                using (var fs = File.Create(temporarySettingPath))
                {
                    fs.Write(newData.OriginalData, 0, newData.OriginalData.Length);
                }

                // Clears any leftover old file, because File.Move fails when the target exists;
                // File.Delete does nothing when the file is missing.
                File.Delete(oldSettingPath);

                // Moves the previous file aside when it is broken, or when the current file is
                // sound and will take its place; if only the current file is broken, the previous
                // file is kept.
                if (previousDataBroken
                    || (!currentDataBroken && File.Exists(previousSettingPath)))
                {
                    File.Move(previousSettingPath, oldSettingPath);
                }

                // With both files sound, previous goes to old, current becomes previous, the
                // temporary file becomes current and old is deleted; if current was broken, it
                // goes to old instead and previous stays.
                if (File.Exists(settingPath))
                {
                    if (!File.Exists(previousSettingPath))
                    {
                        File.Move(settingPath, previousSettingPath);
                    }
                    else
                    {
                        File.Move(settingPath, oldSettingPath);
                    }
                }

                File.Move(temporarySettingPath, settingPath);

                File.Delete(oldSettingPath);
            }
        }

        /// <summary>
        /// Returns OperationNotAllowed when no stored block can be read and allowFirstOtp is false;
        /// a malformed otp throws from the data constructor instead of returning a result.
        /// </summary>
        internal YubicoOtpVerifyResult Validate(string otp, bool allowFirstOtp = false)
        {
            var oldData = GetYubiKeyOutputData(allowFirstOtp);
            if (oldData == null)
            {
                // 設定が読み込めなかったので注意してください。
                return YubicoOtpVerifyResult.OperationNotAllowed;
            }

            var newData = new YubiKeyOutputData(innerData, otp);

            if (!oldData.PrivateId.SequenceEqual(newData.PrivateId))
            {
                return YubicoOtpVerifyResult.BadOtp;
            }
            // Together these checks accept only a strictly newer pair: a higher usage counter, or
            // the same usage counter with a higher session counter. With stored 5/3, an OTP of 5/4
            // or 6/0 passes, while 5/3 or 4/9 counts as replayed.
            if (oldData.UsageCounter > newData.UsageCounter)
            {
                return YubicoOtpVerifyResult.ReplayedOtp;
            }
            if (oldData.UsageCounter == newData.UsageCounter
                && oldData.SessionCounter > newData.SessionCounter)
            {
                return YubicoOtpVerifyResult.ReplayedOtp;
            }
            // In the first-OTP case the stored counters are 0 and 0, so an OTP with both counters
            // at zero is still rejected.
            if (oldData.UsageCounter == newData.UsageCounter
                && oldData.SessionCounter == newData.SessionCounter)
            {
                return YubicoOtpVerifyResult.ReplayedOtp;
            }

            // The accepted OTP becomes the new reference, so the same OTP is refused as replayed
            // next time.
            WriteYubiKeyOutputData(newData);

            return YubicoOtpVerifyResult.Ok;
        }


        /// <summary>
        /// Guards file rotation within this instance; other processes are held off by the mutex.
        /// </summary>
        object writeLock = new object();

        
        #region IDisposable Support
        private MutexManager mutexManager;

        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (this.mutexManager != null)
                    {
                        // Releasing the mutex here lets other instances waiting on the same name
                        // go on.
                        this.mutexManager.Dispose();
                        this.mutexManager = null;
                    }
                }

                disposedValue = true;
            }
        }

        // このコードは、破棄可能なパターンを正しく実装できるように追加されました。
        public void Dispose()
        {
            // このコードを変更しないでください。クリーンアップ コードを上の Dispose(bool disposing) に記述します。
            Dispose(true);
        }
        #endregion

    }
}
