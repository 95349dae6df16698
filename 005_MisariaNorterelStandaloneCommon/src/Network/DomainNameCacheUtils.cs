/*
 * Translates domain names between their flat form and their DNS form by asking the Windows domain
 * controller locator (DsGetDcName), and caches every answer at two levels. The first level is a
 * per-process dictionary for each direction. The second is a list persisted in an XML file under
 * ProgramData, which the static constructor loads under a machine-wide named mutex. Both public
 * lookups go through the same ConvertDomain, which runs the native call on a worker thread with a
 * timeout. It also counts consecutive failures in requestErrorCount, shared by both directions;
 * once the count reaches 3 it answers only from the persisted list. Successful answers that change
 * the persisted list are written back to the file straight away through a .new/.prev file swap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.ComponentModel;
using Misaria.Norterel.Standalone.Common.Util;
using Misaria.Norterel.Standalone.Common.Environment;
using System.IO;
using Misaria.Norterel.Standalone.Common.ActiveDirectory;
using log4net;
using System.Threading;

namespace Misaria.Norterel.Standalone.Common.Network
{
    /// <summary>
    /// ドメイン名変換情報を保持するキャッシュユーティリティ
    /// </summary>
    public static class DomainNameCacheUtils
    {
        #region dllimports
        // Domain controller flag
        [System.Flags]
        enum DSGETDCNAME_FLAGS : uint
        {
            /// <summary>
            /// Each value is a distinct bit, so flags can be combined with |; within this class
            /// only DS_RETURN_DNS_NAME and DS_RETURN_FLAT_NAME are ever passed.
            /// </summary>
            DS_FORCE_REDISCOVERY = 0x00000001,
            DS_DIRECTORY_SERVICE_REQUIRED = 0x00000010,
            DS_DIRECTORY_SERVICE_PREFERRED = 0x00000020,
            DS_GC_SERVER_REQUIRED = 0x00000040,
            DS_PDC_REQUIRED = 0x00000080,
            DS_BACKGROUND_ONLY = 0x00000100,
            DS_IP_REQUIRED = 0x00000200,
            DS_KDC_REQUIRED = 0x00000400,
            DS_TIMESERV_REQUIRED = 0x00000800,
            DS_WRITABLE_REQUIRED = 0x00001000,
            DS_GOOD_TIMESERV_PREFERRED = 0x00002000,
            DS_AVOID_SELF = 0x00004000,
            DS_ONLY_LDAP_NEEDED = 0x00008000,
            DS_IS_FLAT_NAME = 0x00010000,
            DS_IS_DNS_NAME = 0x00020000,
            DS_RETURN_DNS_NAME = 0x40000000,
            DS_RETURN_FLAT_NAME = 0x80000000,
        }

        // Domain controller informations
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DomainControllerInfo
        {
            /// <summary>
            /// Field order and types follow the native DOMAIN_CONTROLLER_INFOW layout, because
            /// Marshal.PtrToStructure copies fields by position; LPTStr under CharSet.Unicode
            /// marshals each string as UTF-16 to match the W entry point.
            /// </summary>
            [MarshalAs(UnmanagedType.LPTStr)]
            public string DomainControllerName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string DomainControllerAddress;
            public Int32 DomainControllerAddressType;
            public System.Guid DomainGuid;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string DomainName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string DnsForestName;
            public Int32 Flags;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string DcSiteName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string ClientSiteName;
        }

        // Win32 error codes
        private const int ERROR_SUCCESS = 0;
        /// <summary>
        /// When a lookup fails with this code and earlier failures are already counted,
        /// ConvertDomain does not raise requestErrorCount again, so an unknown domain alone cannot
        /// reach the cutoff.
        /// </summary>
        private const int ERROR_NO_SUCH_DOMAIN = 1355;

        // dll import method
        [DllImport("kernel32.dll")]
        private static extern UInt32 GetLastError();

        /// <summary>
        /// The wide-character entry point allocates the result buffer itself; the caller must
        /// release it with NetApiBufferFree, which the flags overload of ConvertDomain does in its
        /// finally block.
        /// </summary>
        [DllImport("Netapi32.dll", EntryPoint = "DsGetDcNameW", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int DsGetDcName(
             [In] string computerName,
            [In] string domainName,
            [In] IntPtr domainGuid,
            [In] string siteName,
            [In] DSGETDCNAME_FLAGS flags,
            out IntPtr domainControllerInfo);

        /// <summary>
        /// Frees the buffer that DsGetDcName allocated.
        /// </summary>
        [DllImport("Netapi32.dll")]
        private static extern int NetApiBufferFree([In] IntPtr buffer);

        #endregion

        /// <summary>
        /// 変換済みのドメイン名マップ
        /// </summary>
        private static Dictionary<string, string> currentProcessNameChangeMap = new Dictionary<string, string>();

        /// <summary>
        /// The forward map is used by GetDomainShortName and this reverse map by GetDomainFullName.
        /// Both are held only in memory, keyed by lower-cased input, and hold either the converted
        /// name or "*" for a name that failed in this process.
        /// </summary>
        private static Dictionary<string, string> currentProcessNameChangeReverseMap = new Dictionary<string, string>();

        /// <summary>
        /// ドメイン名変換情報保持キャッシュ
        /// </summary>
        private static DomainNameCacheDefine domainNameCache = null;

        /// <summary>
        /// Counts consecutive failed lookups across both directions. Only a successful lookup
        /// resets it, and lookups run only while it is below 3, so once it reaches 3 it stays there
        /// for the life of the process.
        /// </summary>
        private static int requestErrorCount = 0;

        #region XmlFileInformations
        /// <summary>
        /// definePath is the live file. The .new file is written first, and the .prev file briefly
        /// holds the old content while Save swaps them.
        /// </summary>
        const string settingFileName = "DomainNameCache.xml";
        static readonly string definePath = EnvironmentUtils.ProgramDataPath + @"\NorteRel\Standalone\Setting\" + settingFileName;
        static readonly string prevDefinePath = EnvironmentUtils.ProgramDataPath + @"\NorteRel\Standalone\Setting\" + settingFileName + ".prev";
        static readonly string newDefinePath = EnvironmentUtils.ProgramDataPath + @"\NorteRel\Standalone\Setting\" + settingFileName + ".new";

        /// <summary>
        /// Xmlファイルアクセス排他ロック用オブジェクト
        /// </summary>
        private static MutexManager mutexManager = null;
        #endregion


        // ロガー
        static readonly ILog logger;

        #region staticConstructor
        // static初期化
        static DomainNameCacheUtils()
        {
            //log4net initial processing
            logger = LogManager.GetLogger("DomainNameCacheUtils");

            // Uses a Global\ name so that processes in every session serialize their access to the
            // same XML file.
            mutexManager = new MutexManager(@"Global\StandaloneDomainNameCache", false);

            // ロード
            Load();
        }
        #endregion

        /// <summary>
        /// 設定ファイルアクセス前処理
        /// </summary>
        private static void StartFileOperate()
        {
            // A lock that cannot be taken is only logged, so the caller goes on to touch the file
            // without the lock.
            try
            {
                mutexManager.Start();
            }
            catch (Exception ex)
            {
                // The exception is logged at warning level and swallowed.
                logger.Warn("Failed to acquire lock", ex);
            }
        }

        /// <summary>
        /// 設定ファイルアクセス後処理
        /// </summary>
        private static void FinishFileOperate()
        {
            try
            {
                mutexManager.Finish();
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to release lock", ex);
            }
        }

        #region XmlAccess
        /// <summary>
        /// ドメイン名変換情報Xmlファイルロード
        /// </summary>
        private static void Load()
        {
            logger.Debug("Start DomainNameCache Load.");
            // Any read error leaves domainNameCache as it was, which is still null on the first
            // call from the static constructor.
            try
            {
                // 排他制御開始
                StartFileOperate();

                // ファイルからの読み込み
                domainNameCache = SimpleXmlOperator.ReadXml<DomainNameCacheDefine>(definePath);
            }
            catch (Exception ex)
            {
                // 失敗した場合は処理は止めない
                logger.Warn("can't load domainNameCache.", ex);
            }
            finally
            {
                // 排他制御終了
                FinishFileOperate();
            }

            // 読み込みに失敗した場合
            if (domainNameCache == null)
            {
                // A missing or unreadable file yields a fresh, initialized cache instead of an
                // exception, so type initialization does not fail because of the file.
                logger.Debug("Initialize DomainNameCache.");

                // 初期値生成
                domainNameCache = new DomainNameCacheDefine();
                // Init runs only for a cache created here; a cache read from the file is used as
                // it was deserialized.
                domainNameCache.Init();
            }

            logger.Debug("Finish DomainNameCache Load.");
        }

        /// <summary>
        /// ドメイン名変換情報Xmlファイル保存
        /// </summary>
        private static void Save()
        {
            // The order is: write .new, delete any stale .prev, move the live file to .prev, move
            // .new into place, then delete .prev. Writing .new first means a failed write leaves
            // the live file untouched. If the final move fails, the previous content is still in
            // .prev. File.Delete does not throw when the file does not exist.
            try
            {
                // 排他制御開始
                StartFileOperate();

                // 必要に応じて一時ファイルにバックアップした後に置き換える
                // 1. 新しい定義ファイルを保存
                SimpleXmlOperator.WriteXml<DomainNameCacheDefine>(newDefinePath, domainNameCache);

                // 2. 古いファイルを削除
                File.Delete(prevDefinePath);

                // 3. 既存ファイルをバックアップ
                if (File.Exists(definePath))
                {
                    // The move happens only when a live file exists, because File.Move throws when
                    // its source is missing.
                    File.Move(definePath, prevDefinePath);
                }

                // 4. 新しい定義ファイルに置き換え
                File.Move(newDefinePath, definePath);

                // 5. バックアップを削除
                File.Delete(prevDefinePath);
            }
            catch (Exception ex)
            {
                // 動作は止めない
                logger.Warn("can't save domainNameCache.", ex);
            }
            finally
            {
                // 排他制御終了
                FinishFileOperate();
            }
        }
        #endregion


        /// <summary>
        /// 正式短縮ドメイン名変換
        /// </summary>
        /// <param name="flatName">Active Directoryで使用するドメイン名</param>
        /// <returns>正式短縮ドメイン名</returns>
        public static string GetDomainFullName(string flatName)
        {
            // Input is lower-cased inside ConvertDomain, so "CORP" and "corp" share cache entries.
            // Null comes back for null or empty input, for this machine's own name, and for names
            // that cannot be resolved.
            logger.Debug("start GetDomainFullName(" + flatName + ")");

            // Uses the reverse maps and asks DsGetDcName for the DNS form of the name.
            return ConvertDomain(
                flatName,
                currentProcessNameChangeReverseMap,
                domainNameCache.NameChangeReverseMap,
                x => ConvertFlatDomainToFullDomain(x));
        }

        /// <summary>
        /// Active Directoryで使用するドメイン名変換
        /// </summary>
        /// <param name="fullDomainName">正式短縮ドメイン名</param>
        /// <returns>Active Directoryで使用するドメイン名</returns>
        public static string GetDomainShortName(string fullDomainName)
        {
            // Mirror of GetDomainFullName: uses the forward maps and asks for the flat form.
            logger.Debug("start GetDomainShortName(" + fullDomainName + ")");

            // The persisted NameChangeMap is the fallback whenever no network answer is used.
            return ConvertDomain(
                fullDomainName,
                currentProcessNameChangeMap,
                domainNameCache.NameChangeMap,
                x => ConvertFullDomainToFlatDomain(x));
        }

        /// <summary>
        /// ドメイン名キャッシュの生成
        /// </summary>
        /// <param name="shortDomains">短縮ドメインのリスト</param>
        public static void MakeDomainNameCache(string[] shortDomains)
        {
            // Resolves each flat name to its DNS name, skipping nulls and duplicates, then
            // resolves each DNS name back to its flat form, so both directions' caches and the XML
            // file get filled. For example, ["CORP", "corp"] lower-case to the same key; the
            // second call is answered from the process map and returns the same string, so the DNS
            // name is added once.
            List<string> fullDomains = new List<string>();

            // 正式ドメインリストの取得
            foreach (string s in shortDomains)
            {
                string fullName = GetDomainFullName(s);
                if (fullName != null && !fullDomains.Contains(fullName))
                {
                    fullDomains.Add(fullName);
                }
            }

            // Active Directoryで使用する短縮ドメインに変換（更新しながら処理することで変換を促す）
            foreach (string s in fullDomains)
            {
                // The return value is discarded; the call is made only for its side effect of
                // filling the forward caches.
                GetDomainShortName(s);
            }
        }

        #region privateMethods
        /// <summary>
        /// Steps: reject empty input and the machine name; lower-case the key; while fewer than 3
        /// failures are counted, answer from the process map, otherwise run convertFunc with a
        /// timeout and record success or failure; fall back to the persisted list when no network
        /// answer was used; finally store the outcome in the process map.
        /// </summary>
        private static string ConvertDomain(
            string domain,
            Dictionary<string, string> currentChangeMap,
            List<DomainNameCacheDefine.DomainNameCacheItem> cacheList,
            Func<string, string> convertFunc)
        {
            logger.Debug("start ConvertDomain domain:" + domain);
            // Empty input returns before the process map is touched, so no "*" entry is recorded
            // for it.
            if (domain == null || domain == "")
            {
                return null;
            }

            // コンピュータ名である場合は変換しない。
            string machineName = System.Environment.MachineName;
            // The comparison runs before lower-casing and ignores case, so the local computer name
            // never reaches the network or the caches.
            if (domain.Equals(machineName, StringComparison.OrdinalIgnoreCase))
            {
                logger.Debug("domain is computerName. exit...");
                return null;
            }
            // From here on every cache key is lower case.
            domain = domain.ToLower();

            // ネットワークへの接続を発生させていない場合はネットワークへの接続を発生させない
            bool isNetConnectionOccur = false;
            string result = null;
            // The process map is consulted only below the cutoff. At the cutoff the else branch
            // skips it, and the answer comes from the persisted list alone.
            if (requestErrorCount < 3)
            {
                // マップに含まれているかを確認
                if (currentChangeMap.ContainsKey(domain))
                {
                    // "*" marks a name that already failed in this process; it is answered with
                    // null without another network call.
                    if (currentChangeMap[domain] == "*")
                    {
                        logger.Debug("process cache is exist(bad domain).");
                        return null;
                    }
                    else
                    {
                        // キャッシュにも保存されているので存在確認しない
                        logger.Debug("Process cache is exist.");
                        return currentChangeMap[domain];
                    }
                }

                // A short 3 s wait is used when failures are already counted or when a persisted
                // answer exists to fall back on. A never-seen name gets 10 s.
                int timeoutSec = 0;

                // 存在が確認できない場合
                if (requestErrorCount > 0)
                {
                    logger.Debug("requestErrorCount:" + requestErrorCount.ToString() + ", so timeout sec is 3.");

                    // AD連携に問題が発生している場合
                    timeoutSec = 3;
                }
                else if (cacheList.ContainsKey(domain))
                {
                    logger.Debug("domainNameCache is exist, so timeout sec is 3.");

                    // キャッシュに格納されている
                    timeoutSec = 3;
                }
                else
                {
                    logger.Debug("domainNameCache isn't exist, so timeout sec is 10.");

                    // キャッシュに格納されていない
                    timeoutSec = 10;
                }

                //------------------------------------------
                // 変換処理の試行
                //------------------------------------------
                string taskResult = null;
                Exception taskExcp = null;
                int errorCode = 0;

                // The native call runs on its own thread so that a hung lookup can be abandoned.
                // taskResult and taskExcp are captured locals written by the thread and read only
                // after Join.
                Thread convertTask = new Thread(() =>
                {
                    try
                    {
                        taskResult = convertFunc(domain);
                    }
                    catch (Exception ex)
                    {
                        taskExcp = ex;
                    }
                });

                convertTask.Start();

                // 処理結果の受信
                bool isSuccess = convertTask.Join(TimeSpan.FromSeconds(timeoutSec));
                if (!isSuccess)
                {
                    convertTask.Abort();
                }

                // The native error code is taken from a Win32Exception or from the
                // ActiveDirectoryConnectionException that the flags overload throws. Any other
                // exception leaves errorCode at 0, which always counts as a failure.
                if (taskExcp != null)
                {
                    logger.Warn("convertTask failed.", taskExcp);
                    if (taskExcp is Win32Exception)
                    {
                        errorCode = ((Win32Exception)taskExcp).NativeErrorCode;
                    }
                    else if (taskExcp is ActiveDirectoryConnectionException)
                    {
                        errorCode = ((ActiveDirectoryConnectionException)taskExcp).Win32ErrorCode;
                    }
                    isSuccess = false;
                }

                //------------------------------------------
                // 処理結果をキャッシュに保存
                //------------------------------------------
                if (isSuccess && taskResult != null && taskResult != "")
                {
                    // A non-empty answer clears the failure count. isNetConnectionOccur stops the
                    // fallback below from overriding this fresh answer with an older persisted
                    // one.
                    requestErrorCount = 0;
                    isNetConnectionOccur = true;
                    result = taskResult;
                    string newValue = result;

                    // 変換結果が正しい場合はキャッシュを更新する
                    if (cacheList.ContainsKey(domain))
                    {
                        // An existing entry with a different value is removed so that the add
                        // below replaces it. For example, a persisted "corp" → "old.example" and a
                        // new answer "corp.example" cause a remove, an add and a Save. An
                        // identical value changes nothing, and no file is written.
                        DomainNameCacheDefine.DomainNameCacheItem item = cacheList.GetItem(domain);
                        if(item.Value != newValue)
                        {
                            cacheList.Remove(item);
                        }
                    }

                    if (!cacheList.ContainsKey(domain))
                    {
                        // This is reached only when the list actually changed, so unchanged
                        // answers never rewrite the XML file.
                        cacheList.Add(new DomainNameCacheDefine.DomainNameCacheItem()
                        {
                            Key = domain,
                            Value = newValue
                        });

                        // Xmlにも保存
                        Save();
                    }
                    
                }
                else if ( (errorCode != ERROR_NO_SUCH_DOMAIN) || (requestErrorCount <= 0) )
                {
                    // A failure counts unless it is "no such domain" while failures are already
                    // counted. Example: a timeout (code 0) with the count at 1 raises it to 2;
                    // error 1355 with the count at 0 raises it to 1, but a later 1355 leaves it at
                    // 1.
                    requestErrorCount++;
                    logger.Warn("request errors occurred.(error count:" + requestErrorCount.ToString() +"/errorCode:" + errorCode.ToString() + ")");
                }
            }
            else
            {
                // 一定回数失敗していた場合はリクエストを送らない。
                logger.Warn("cancel request.(error count:" + requestErrorCount.ToString() + ")");
            }

            // Covers the cutoff, a timeout, an exception and an empty answer: a persisted value,
            // if any, is returned instead.
            if (!isNetConnectionOccur)
            {
                if (cacheList.ContainsKey(domain))
                {
                    result = cacheList.GetValue(domain);
                }
            }

            // 戻り値よりキャッシュの方が古い可能性を回避するため今回の結果をキャッシュを更新する
            if (result != null )
            {
                // The process map is overwritten with the latest outcome. Later calls below the
                // cutoff take it without touching the network, so within one process a name is
                // looked up over the network at most once per direction.
                currentChangeMap[domain] = result;
            }
            else
            {
                // The sentinel is stored even when the failure came from a timeout, so that name
                // stays null for the rest of the process while below the cutoff.
                currentChangeMap[domain] = "*";
            }
            return result;
        }

        /// <summary>
        /// 短縮ドメイン→正式ドメイン変換
        /// </summary>
        /// <param name="flatDomainName">短縮ドメイン名</param>
        /// <returns>正式ドメイン名</returns>
        private static string ConvertFlatDomainToFullDomain(string flatDomainName)
        {
            // 正式ドメインが存在しない場合
            if (flatDomainName == null)
            {
                // Returns null for null input without any native call.
                return null;
            }
            return ConvertDomain(flatDomainName, DSGETDCNAME_FLAGS.DS_RETURN_DNS_NAME);
        }

        /// <summary>
        /// 正式ドメイン→短縮ドメイン変換
        /// </summary>
        /// <param name="fullDomainName">正式ドメイン名</param>
        /// <returns>短縮ドメイン名</returns>
        private static string ConvertFullDomainToFlatDomain(string fullDomainName)
        {
            // ドメイン名がnullの場合
            if (fullDomainName == null)
            {
                // Returns null for null input without any native call.
                return null;
            }

            return ConvertDomain(fullDomainName, DSGETDCNAME_FLAGS.DS_RETURN_FLAT_NAME);
        }

        /// <summary>
        /// The computer name and site name are null, so the locator works from the local machine's
        /// view. The DomainName field of the result holds the DNS form when DS_RETURN_DNS_NAME is
        /// passed and the flat form when DS_RETURN_FLAT_NAME is passed. A non-zero return code is
        /// thrown as ActiveDirectoryConnectionException, carrying the code, for the caller to read.
        /// </summary>
        private static string ConvertDomain(
            string domainName,
            DSGETDCNAME_FLAGS flags
        )
        {
            logger.Debug("start ConvertDomain. domainName:" + domainName + "/flags:" + flags.ToString());

            IntPtr dcInfoPtr = IntPtr.Zero;
            try
            {
                // ドメインコントローラの問い合わせ結果
                int resultCode = DsGetDcName(null,
                        domainName,
                        IntPtr.Zero,
                        null,
                        flags,
                        out dcInfoPtr);

                // ドメイン名取得失敗
                if (resultCode != ERROR_SUCCESS)
                {
                    logger.Debug("DsGetDcName failed. resultCode=" + resultCode.ToString());
                    // The finally block still runs, freeing dcInfoPtr if the call set it.
                    throw new ActiveDirectoryConnectionException("DsGetDcName failed.", resultCode);
                }

                // ドメインコントローラ情報の取得
                DomainControllerInfo info = (DomainControllerInfo)Marshal.PtrToStructure(dcInfoPtr, typeof(DomainControllerInfo));

                // 変換後のドメイン名の返却
                return info.DomainName;
            }
            finally
            {
                // The buffer is freed only when the call allocated one; IntPtr.Zero means nothing
                // was returned.
                if (dcInfoPtr != IntPtr.Zero)
                {
                    NetApiBufferFree(dcInfoPtr);
                }
                logger.Debug("finish ConvertDomain.");
            }
        }
        #endregion
    }
}
