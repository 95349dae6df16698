/*
 * Gathers facts about the local machine and its users: host and NetBIOS names, the machine SID
 * through advapi32 calls, the hardware UUID through WMI with an XML cache as fallback, well-known
 * folder paths, and the list of user accounts to offer. GetLocalUsers merges two WMI queries:
 * Win32_UserAccount yields bare local user names, Win32_UserProfile yields domain-qualified
 * profiles, and local names still missing are appended afterwards. Depending on
 * InternetAccountBehavior, stored identity names may replace or join those entries, and domain
 * users may be rewritten to UPN form. GetLogonUser finds the interactive user either from the
 * owner of explorer.exe, when running elevated, or from the process's own identity. User holds a
 * name, a domain and a domain flag, and sorts by its DownLebel form.
 */
using Microsoft.Win32;
using Misaria.Norterel.Standalone.Common.ActiveDirectory;
using Misaria.Norterel.Standalone.Common.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace Misaria.Norterel.Standalone.Common.Environment
{
    public static class EnvironmentUtils
    {
        private static readonly log4net.ILog logger;

        /// <summary>
        /// Runs once before the first use of any member, so every cached path below is fixed for
        /// the life of the process.
        /// </summary>
        static EnvironmentUtils()
        {
            // UuidCacheFilename is a const, so it is usable here whatever the field order; the
            // result matches UuidCacheDefine.InternalSettingPath, which uses the same folders and
            // file name.
            UuidCachePath = ProgramDataPath + @"\NorteRel\Standalone\Setting\" + UuidCacheFilename;
            logger = log4net.LogManager.GetLogger("EnvironmentUtils");
        }

        /// <summary>
        /// コンピュータ名を取得します。
        /// </summary>
        /// <remarks>
        /// この処理のほうがレジストリ見に行くよりも簡潔なので、こっち使ってます。
        /// </remarks>
        /// <returns>コンピュータ名</returns>
        public static string ComputerName
        {
            get
            {
                string ret = null;
                try
                {
                    // DNS resolution of "LocalHost" gives the host name as the resolver reports
                    // it, which can be a fully qualified name rather than the short NetBIOS name.
                    ret = Dns.GetHostEntry("LocalHost").HostName;
                }
                catch
                {
                    // doing nothing here.
                }

                // Either the lookup threw, leaving null, or it returned an empty name; both cases
                // fall back to Environment.MachineName.
                if (ret == null || ret == "")
                {
                    ret = ComputerNetBiosName;
                }

                return ret;
            }
        }


        /// <summary>
        /// NetBIOSのコンピュータ名を取得します。
        /// </summary>
        public static string ComputerNetBiosName
        {
            // The NetBIOS name is the value compared against account domains throughout this class
            // to decide whether an account is local.
            get { return System.Environment.MachineName; }
        }

        /// <summary>
        /// ComputerのSIDを取得します。
        /// </summary>
        /// <returns>computer sid</returns>
        public static string MachineId
        {
            // Each read runs the native lookup again; it does not consult _computerSid or the
            // registry value.
            get { return GetComputerSid(); }
        }

        /// <summary>
        /// Holds the SID last stored by ProcessComputerSid; writes are made while holding
        /// computerSidLockObj.
        /// </summary>
        private static string _computerSid = null;
        private static readonly object computerSidLockObj = new object();
        /// <summary>
        /// Registry subkey and value name under which ProcessComputerSid records the SID through
        /// RegistryUtils.
        /// </summary>
        private const string registryBase = @"SOFTWARE\IXNOREN\NorteRel\Standalone";
        private const string registrySidKey = "ComputerSid";
        private const string UuidCacheFilename = "UuidCache.xml";
        private static readonly string UuidCachePath;

        /// <summary>
        /// Holds the lock across the whole lookup and store; C# locks are reentrant, so the inner
        /// lock on the same object in ProcessComputerSid does not deadlock.
        /// </summary>
        private static string ProcessComputerSidWithLock()
        {
            lock (computerSidLockObj)
            {
                return ProcessComputerSid();
            }
        }

        /// <summary>
        /// Looks up the SID and, when it is not null, updates _computerSid and the registry value
        /// inside one lock so the two are written together.
        /// </summary>
        private static string ProcessComputerSid()
        {
            string computerSid = GetComputerSid();
            if (computerSid == null)
            {
                return null;
            }
            lock (computerSidLockObj)
            {
                _computerSid = computerSid;
                RegistryUtils.SetStringValue(registryBase, registrySidKey, computerSid);
                return computerSid;
            }
        }

        /// <summary>
        /// Looks up the account SID of this computer's own NetBIOS name using the two-call
        /// LookupAccountName pattern, converts the binary SID to its string form, and frees the
        /// native string. Every failing native step throws Win32Exception, and the finally block
        /// logs whether the method got that far.
        /// </summary>
        public static string GetComputerSid()
        {
            logger.Debug("start get ComputerSid from system.");
            bool success = false;
            try
            {
                string computerName = ComputerNetBiosName;

                // Get the size of the sid array.
                // Need a byte[].
                byte[] sid;

                // Get Size of SID.
                // Need uint
                uint sidLength = 0;

                /* Size of the domain that the computer    
                 * name or user name is a member of.
                 * Need outside StringBuilder 
                 * of size 0 to get the correct size.
                 */
                var domainName = new StringBuilder(256);

                /* To receive the SID_NAME_USE value that 
                 * indicates the type of object referenced 
                 * by the account name. Need an outside SidNameUser.
                 */
                uint domainNameLength = (uint)domainName.Capacity;
                SID_NAME_USE accountType;
                // Receives a string allocated by ConvertSidToStringSid; it has to be copied before
                // being released with LocalFree.
                IntPtr stringSid;
                // The first call passes a null buffer to get the required SID size. It is expected
                // to fail with ERROR_INSUFFICIENT_BUFFER here; any other error is fatal.
                if (!LookupAccountName(null, computerName, null, ref sidLength, domainName, ref domainNameLength, out accountType))
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error != ERROR_INSUFFICIENT_BUFFER)
                    {
                        // Any other error, such as an account name that cannot be found, is raised
                        // with its own Win32 code.
                        throw new Win32Exception(error);
                    }
                }

                // Allocate array.
                sid = new byte[(int)sidLength];

                // Increase the size the StringBuilder for the domain.
                domainName.EnsureCapacity((int)domainNameLength);

                /* Invoke second LookupAccountName to get the SID data.
                 * Should fill the Sid byte array.
                 * == true if the function succeeds.
                 */
                if (!LookupAccountName(null, computerName, sid, ref sidLength, domainName, ref domainNameLength, out accountType))
                {
                    // Without an argument, Win32Exception reads the last Win32 error, which
                    // SetLastError = true on the import preserves.
                    throw new Win32Exception();
                }

                // Convert the SID to a string.
                if (!ConvertSidToStringSid(sid, out stringSid))
                {
                    throw new Win32Exception();
                }

                // Copies the native string into a managed string before the native buffer is
                // freed.
                string ret = Marshal.PtrToStringUni(stringSid);
                // LocalFree returns null on success and gives back the handle it was passed on
                // failure, hence the non-zero test.
                if (LocalFree(stringSid) != IntPtr.Zero)
                {
                    throw new Win32Exception();
                }
                // Set only after every native step succeeded, so the log in finally reports "(no
                // error)" only when a SID is returned.
                success = true;
                return ret;
            }
            finally
            {
                logger.Debug("finish get ComputerSid from system." + (success ? "(no error)" : "(with error)"));
            }

        }

        /// <summary>
        /// Win32 error code that the first, size-probing LookupAccountName call sets when its
        /// buffers are too small.
        /// </summary>
        private const int ERROR_INSUFFICIENT_BUFFER = 122;

        /// <summary>
        /// A null lpSystemName looks up the account on the local system; with a null Sid buffer and
        /// cbSid of 0, the call reports the sizes it needs in cbSid and cbReferencedDomainName.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool LookupAccountName( /* _In_opt_ */string lpSystemName,
                                             /* _In_ */ string lpAccountName,
                                             /* _Out_opt_ */ [MarshalAs(UnmanagedType.LPArray)] byte[] Sid,
                                             /* _Inout_ */ ref uint cbSid,
                                             /* _Out_opt_ */ StringBuilder ReferencedDomainName,
                                             /* _Out_opt_ */ ref uint cbReferencedDomainName,
                                             /* _Out_ */ out SID_NAME_USE peUse);

        /// <summary>
        /// The returned string is allocated with LocalAlloc, which is why GetComputerSid releases
        /// it with LocalFree.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool ConvertSidToStringSid(
         [MarshalAs(UnmanagedType.LPArray)]  byte[] sid,
         out System.IntPtr stringSid);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// A flag of 0 asks for the process's GDI object count and 1 for its USER object count, as
        /// GetGDICount and GetUserCount use it.
        /// </summary>
        [DllImport("User32")]
        public static extern int GetGuiResources(IntPtr handle, int flag);



        /// <summary>
        /// Queries WMI on the local machine for Win32_ComputerSystemProduct.UUID and returns the
        /// first non-empty value, writing it to the XML cache before returning. If WMI throws or
        /// yields no non-empty UUID, the error is only printed to the console and the cached value
        /// is returned instead; that value is null when the cache cannot be read.
        /// </summary>
        public static string GetComputerUuid()
        {
            logger.Debug("start get ComputerUuid from system.");
            bool success = false;
            try
            {
                string remote = "localhost";
                // Passing null ConnectionOptions connects to the local namespace with the caller's
                // own credentials.
                ManagementScope ms = new ManagementScope(string.Format(@"\\{0}\root\CIMV2", remote), null);
                // Connecting explicitly makes a WMI connection failure surface here, where the
                // catch below handles it.
                ms.Connect();
                //Win32_ComputerSystemProduct class
                ObjectQuery q = new ObjectQuery("SELECT UUID FROM Win32_ComputerSystemProduct");
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(ms, q))
                {
                    foreach (ManagementObject queryObj in searcher.Get())
                    {
                        string uuid = queryObj["UUID"].ToString();
                        if (uuid != null && !uuid.Equals(""))
                        {
                            success = true;
                            // If this cache write throws, the catch below runs and the method
                            // returns the previously cached value instead of the UUID just read.
                            UuidCacheDefine.WriteUuid(uuid);
                            return uuid;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures go to the console rather than to logger, and execution continues to the
                // cache fallback.
                Console.WriteLine("Exception {0} Trace {1}", ex.Message, ex.StackTrace);
            }
            finally
            {
                logger.Debug("finish get ComputerUuid from system." + (success ? "(no error)" : "(with error)"));
            }
            // Reached when WMI threw or when no row had a non-empty UUID.
            return UuidCacheDefine.ReadUuid();

        }

        /// <summary>
        /// コモンファイルの共通フォルダを取得
        /// </summary>
        /// <remarks>
        /// http://www.jayway.com/2007/11/12/commonly-used-net-framework-folder-paths/
        /// </remarks>
        /// <returns>ProgramData</returns>
        public static string CommonAppDataPath
        {
            // The Windows Forms path adds company, product and version subfolders below the common
            // data root, unlike ProgramDataPath.
            get { return System.Windows.Forms.Application.CommonAppDataPath; }
        }

        /// <summary>
        /// ProgramDataパスを取得
        /// </summary>
        /// <remarks>
        /// http://www.jayway.com/2007/11/12/commonly-used-net-framework-folder-paths/
        /// </remarks>
        /// <returns>ProgramData</returns>
        public static string ProgramDataPath
        {
            // Machine-wide application data root; both UuidCacheDefine and the static constructor
            // build cache paths beneath it.
            get { return System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData); }
        }

        /// <summary>
        /// 実行ファイルがあるフォルダのパス
        /// </summary>
        /// <remarks>
        /// 詳細はMSDNへ:
        /// https://msdn.microsoft.com/ja-jp/library/system.windows.forms.application.startuppath(v=vs.80).aspx
        /// </remarks>
        /// <returns>appbase</returns>
        public static string AppBasePath
        {
            // Folder of the process's executable, which can differ from the folder of this
            // library's assembly.
            get { return Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath); }
        }

        /// <summary>
        /// ホームフォルダのパス
        /// </summary>
        public static string HomePath
        {
            get
            {
                // Unix uses $HOME; on Windows HOMEDRIVE and HOMEPATH are joined, so "C:" and
                // "\Users\someone" give "C:\Users\someone".
                if (System.Environment.OSVersion.Platform == System.PlatformID.Unix)
                {
                    return System.Environment.GetEnvironmentVariable("HOME");
                }
                else
                {
                    return System.Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%");
                }
            }
        }

        /// <summary>
        /// ダウンロードフォルダのパス取得
        /// </summary>
        public static string DownloadFolderPath
        {
            get
            {
                // Unix assumes a Downloads folder under HomePath; on Windows the path is read from
                // the current user's Explorer Shell Folders key.
                if (System.Environment.OSVersion.Platform == System.PlatformID.Unix)
                {
                    return Path.Combine(EnvironmentUtils.HomePath, "Downloads");
                }
                else
                {
                    // Registry.GetValue returns null when the key is absent and string.Empty when
                    // only the value is absent, and Convert.ToString turns null into an empty
                    // string, so this branch never returns null.
                    return Convert.ToString(
                        Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders",
                        "{374DE290-123F-4565-9164-39C4925E467B}",
                        string.Empty)
                    );
                }
            }
        }

        /// <summary>
        /// 取得ローカルユーザーのリストを取得します。
        /// </summary>
        /// <remarks>
        /// http://msdn.microsoft.com/en-us/library/0x85hy3e(VS.80).aspx
        /// http://msdn.microsoft.com/en-us/library/system.management.managementobjectsearcher(VS.80).aspx
        /// </remarks>
        /// <returns></returns>
        public static List<User> GetLocalUsers(Boolean withDomainUser, InternetAccountBehavior iab, AdAccountBehavior aab)
        {
            logger.Debug("start GetLocalUsers.");
            // UserList is the result; users only holds plain name strings from the account query,
            // used below to filter profiles and to fill gaps.
            List<User> UserList = new List<User>();

            // The WMI filter already restricts the query to local accounts; the loop still
            // re-checks LocalAccount along with type and status.
            string query = "select Name, Domain, SIDType, Status, LocalAccount, SID from Win32_UserAccount where LocalAccount = 'true'";
            List<string> users = new List<string>();
            logger.Debug("start search Win32_UserAccount.");
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(new SelectQuery(query)))
            {
                logger.Debug("finish search Win32_UserAccount.");
                foreach (ManagementObject item in searcher.Get())
                {
                    //Type:1 が ユーザー、 Status OK, Local
                    if ((SID_NAME_USE)int.Parse(item["SIDType"].ToString()) == SID_NAME_USE.SidTypeUser &&
                        item["Status"].ToString() == "OK" &&
                        bool.Parse(item["LocalAccount"].ToString()))
                    {
                        // When a stored identity exists for this SID, iab decides which names
                        // stand for the account; for example, Both adds the stored name and then
                        // the Windows account name.
                        var userNameForSave = StoredIdentitiesUtils.GetStoredUserNameBySid(item["SID"].ToString());
                        if (userNameForSave != null)
                        {
                            switch (iab)
                            {
                                case InternetAccountBehavior.LocalAccount:
                                    users.Add(item["Name"].ToString());
                                    break;
                                case InternetAccountBehavior.InternetAccount:
                                    users.Add(userNameForSave);
                                    break;
                                case InternetAccountBehavior.Both:
                                    users.Add(userNameForSave);
                                    users.Add(item["Name"].ToString());
                                    break;

                            }
                        }
                        else
                        {
                            // Accounts without a stored identity are listed by their Windows
                            // account name.
                            users.Add(item["Name"].ToString());
                        }
                    }
                    // Each WMI object is disposed explicitly as the loop moves on.
                    item.Dispose();
                }
                logger.Debug("finish enumerate Win32_UserAccount.");
            }

            // Win32_UserAccountにないドメインユーザーの取得
            try
            {
                // Any exception from here on is caught at the end of the method, leaving UserList
                // with whatever was added so far.
                string query2 = "select * from Win32_UserProfile";
                logger.Debug("start search Win32_UserProfile.");
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(new SelectQuery(query2)))
                {
                    logger.Debug("finish search Win32_UserProfile.");
                    foreach (ManagementObject item in searcher.Get())
                    {
                        // AccountDomainSid is null for well-known SIDs such as the built-in
                        // service accounts, so those profiles are skipped.
                        var sid = new SecurityIdentifier(item["sid"].ToString());
                        if (sid.AccountDomainSid != null)
                        {
                            string domain = null;
                            string name = null;

                            string accountStr = null;
                            try
                            {
                                // A SID that no longer maps to an account throws here, and that
                                // profile is skipped.
                                accountStr = sid.Translate(typeof(NTAccount)).Value;
                            }
                            catch
                            {
                                continue;
                            }

                            string[] userToken = accountStr.Split('\\');
                            if (userToken.Length >= 1)
                            {
                                if (userToken.Length >= 1 && userToken.Length < 2)
                                {
                                    domain = ComputerNetBiosName;
                                    name = userToken[0];
                                }
                                else
                                {
                                    domain = userToken[0];
                                    name = userToken[1];
                                }
                                // A profile is kept if its domain is not this computer, or if its
                                // name was already collected from the account query; local
                                // profiles with no matching enabled account are dropped.
                                if ((domain != "" && !domain.IsSameName(ComputerNetBiosName)) || users.Contains(name))
                                {
                                    Boolean isDomain = !domain.IsSameName(ComputerNetBiosName);
                                    // Domain entries pass only when withDomainUser is true; local
                                    // entries always pass.
                                    if (withDomainUser || !isDomain)
                                    {
                                        // Applies the same iab choice as the account loop, but
                                        // stored names become non-domain User entries with an
                                        // empty domain.
                                        var userNameForSave = StoredIdentitiesUtils.GetStoredUserNameBySid(sid.ToString());
                                        if (userNameForSave != null)
                                        {
                                            switch (iab)
                                            {
                                                case InternetAccountBehavior.LocalAccount:
                                                    UserList.Add(new User(name, domain, isDomain));
                                                    break;
                                                case InternetAccountBehavior.InternetAccount:
                                                    UserList.Add(new User(userNameForSave, "", false));
                                                    break;
                                                case InternetAccountBehavior.Both:
                                                    UserList.Add(new User(userNameForSave, "", false));
                                                    UserList.Add(new User(name, domain, isDomain));
                                                    break;

                                            }
                                        }
                                        else
                                        {
                                            UserList.Add(new User(name, domain, isDomain));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                logger.Debug("finish enumerate Win32_UserProfile.");

                // Win32_UserAccount系のユーザ情報取得が失敗した場合や、Win32_UserProfileのフィルタリングで漏れてしまった場合もあるので
                // ユーザ名だけ入っているリストをチェックしておあまりを埋める。
                {
                    // A name counts as present only when a User with an empty or local domain has
                    // exactly that name, compared case-sensitively; names still missing are added
                    // as local, non-domain users.
                    var leftUserList = new List<String>();
                    foreach (var user in users)
                    {
                        Boolean exist = false;
                        foreach (var existUser in UserList)
                        {
                            if (existUser.Domain == "" || existUser.Domain.IsSameName(ComputerNetBiosName))
                            {
                                if (existUser.Name == user)
                                {
                                    exist = true;
                                    break;
                                }
                            }
                        }
                        if (exist == false)
                        {
                            leftUserList.Add(user);
                        }
                    }
                    foreach (var leftUser in leftUserList)
                    {
                        UserList.Add(new User(leftUser, "", false));
                    }
                }


                // Runs only when UPN form is requested and domain users were included. When
                // conversion succeeds, each domain User with a non-empty UPN is replaced by a UPN
                // entry, unless that UPN is already among the stored identity names.
                if (aab == AdAccountBehavior.UPN && withDomainUser)
                {
                    logger.Debug("start AD check process.");
                    // ドメインユーザアカウントを絞る
                    var domainUsers = new List<string>();
                    foreach (var user in UserList)
                    {
                        if (user.IsDomain)
                        {
                            // DownLebel gives the "DOMAIN\name" form, which is what the converter
                            // receives.
                            domainUsers.Add(user.DownLebel);
                        }
                    }
                    if (domainUsers.Count > 0)
                    {
                        // 保存済みID情報を取得し、ドメインユーザアカウントゆかりのTypeをUPNにする

                        var savedUserNames = StoredIdentitiesUtils.GetStoredUserNamesAll();
                        var userNameAry = domainUsers.ToArray();
                        var convertedUserNameAry = new string[] { };
                        using (var accountNameConverter = new AccountNameConverter())
                        {
                            // All domain names are converted in one batch, and the converter is
                            // disposed right afterwards.
                            convertedUserNameAry = accountNameConverter.ConvertSamToUpn(userNameAry, true);
                        }
                        // Results are used only when there is one per input, so index i of both
                        // arrays refers to the same account; otherwise UserList stays unchanged.
                        if (convertedUserNameAry != null && convertedUserNameAry.Length == userNameAry.Length)
                        {
                            var resultUserList = new List<User>();
                            foreach (var user in UserList)
                            {
                                if (user.IsDomain)
                                {
                                    var hitIndex = -1;
                                    for (var i = 0; i < userNameAry.Length; i++)
                                    {
                                        if (userNameAry[i] == user.DownLebel)
                                        {
                                            hitIndex = i;
                                            break;
                                        }
                                    }
                                    // A missing or empty conversion result keeps the original
                                    // domain User.
                                    if (hitIndex >= 0 && !string.IsNullOrEmpty(convertedUserNameAry[hitIndex]))
                                    {
                                        //convert ok
                                        bool isConvertedNameAlreadyExistInSavedUserList = false;
                                        if (savedUserNames != null)
                                        {
                                            foreach (var savedUserName in savedUserNames)
                                            {
                                                // If the UPN equals a stored identity name, ignoring
                                                // case, the original "DOMAIN\name" entry is kept
                                                // instead of adding the UPN.
                                                if (savedUserName.Equals(convertedUserNameAry[hitIndex], StringComparison.OrdinalIgnoreCase))
                                                {
                                                    isConvertedNameAlreadyExistInSavedUserList = true;
                                                    break;
                                                }
                                            }
                                        }
                                        if (!isConvertedNameAlreadyExistInSavedUserList)
                                        {
                                            // The new entry has an empty domain but IsDomain true;
                                            // DownLebel returns the name unchanged because it
                                            // contains "@".
                                            resultUserList.Add(new User(convertedUserNameAry[hitIndex], "", true));
                                        }
                                        else
                                        {
                                            resultUserList.Add(user);
                                        }
                                    }
                                    else
                                    {
                                        resultUserList.Add(user);
                                    }
                                }
                                else
                                {
                                    resultUserList.Add(user);
                                }
                            }
                            // The rebuilt list has the same number of entries in the same order,
                            // with only the converted ones swapped.
                            UserList = resultUserList;
                        }
                    }
                    logger.Debug("finish AD check process.");

                }
            }
            catch (Exception ex)
            {
                // Swallowed here: the partially built list still goes on to be sorted and
                // returned.
                logger.Warn("GetLocalUsers failed.", ex);
            }

            logger.Debug("finish GetLocalUsers.");
            // Sorts case-insensitively by DownLebel through User.CompareTo.
            UserList.Sort();
            return UserList;
        }

        /// <summary>
        /// 現在ログオンしている取得ローカルユーザーを取得します。
        /// </summary>
        /// <returns></returns>
        public static User GetLogonUser()
        {
            logger.Debug("start GetLogonUser.");

            User user = null;

            // IsAdministrator
            if (IsAdministrator())
            {
                // Administrator
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(new SelectQuery(String.Format("select * from Win32_Process where Name='{0}'", "explorer.exe"))))
                {
                    foreach (ManagementObject item in searcher.Get())
                    {
                        // WMI reports ProcessId as an unsigned value, so it is parsed as uint
                        // before the cast to int.
                        var desktopProcess = System.Diagnostics.Process.GetProcessById((int)uint.Parse(item.Properties["ProcessId"].Value.ToString()));
                        // A GDI object count above zero marks an explorer process with a desktop;
                        // processes holding no GDI objects are passed over.
                        if (GetGDICount(desktopProcess.Handle) > 0)
                        {
                            String[] args = new String[2];
                            // GetOwner fills the array with the user name at index 0 and the
                            // domain at index 1.
                            item.InvokeMethod("GetOwner", args);
                            // The owner is a domain user when its domain differs from this
                            // computer's NetBIOS name, compared with IsSameName.
                            user = new User(args[0], args[1], !args[1].IsSameName(ComputerNetBiosName));
                        }
                        item.Dispose();

                    }
                }
            }
            else
            {
                //通常ユーザ
                user = new User(System.Environment.UserName, System.Environment.UserDomainName, !System.Environment.UserDomainName.IsSameName(ComputerNetBiosName));
            }

            // Only the elevated branch can leave user null here.
            if (user == null)
            {
                logger.Debug("Can't get logon user.");
                throw new ManagementException("Can't get logon user");
            }

            logger.Debug("finish GetLogonUser. name:" + user.Name + "/domain:" + user.Domain + "/isDomain:" + user.IsDomain);
            return user;
        }

        /// <summary>
        /// 文字列同士をIgnore Case だけで、 前後空白無視で、文字列比較して等しいかを返す。
        /// </summary>
        /// <param name="first">first</param>
        /// <param name="second">second</param>
        /// <returns>result</returns>
        public static Boolean IsSameName(this string first, string second)
        {
            // Trims and lowercases both sides, so " PC01 " and "pc01" compare equal; a null on
            // either side throws NullReferenceException.
            return first.Trim().ToLower() == second.Trim().ToLower();
        }

        /// <summary>
        /// 管理者権限持っているかどうかを返す
        /// </summary>
        /// <returns>result</returns>
        public static Boolean IsAdministrator()
        {
            // Checks the token of the current process; under UAC, a non-elevated administrator
            // token is not in the Administrator role.
            WindowsIdentity wi = WindowsIdentity.GetCurrent();
            WindowsPrincipal wp = new WindowsPrincipal(wi);
            return wp.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// UACのかかっている環境で、ファイルを管理者権限で実行します。必要ならUACの昇格認証画面を表示して待ち合わせます。
        /// </summary>
        /// <param name="fileName">Path of Process file.</param>
        /// <param name="arguments">Argument(s) of EXE</param>
        /// <param name="waitExit">If true, wait for exit the process until return.</param>
        public static bool RunElevated(string fileName, string arguments, bool waitExit)
        {
            // A missing file throws before any process is started.
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("fileName not exist. fileName:" + fileName);
            }
            ProcessStartInfo psi = new ProcessStartInfo();
            // The "runas" verb works only through the shell, so UseShellExecute must be true; it
            // brings up the UAC elevation prompt when one is needed.
            psi.UseShellExecute = true;
            psi.FileName = fileName;
            psi.Verb = "runas";
            psi.Arguments = arguments;
            try
            {
                Process process = Process.Start(psi);
                if (waitExit)
                {
                    // Blocks the caller until the started process ends.
                    process.WaitForExit();
                }
            }
            catch (Win32Exception w32exception)
            {
                // UACでNoの場合。
                return false;
            }
            // Returns false only when starting the process raised a Win32Exception; the exit code
            // of the process is not checked.
            return true;
        }
        /// <summary>
        /// Returns the number of GDI objects held by the process with this handle; GetGuiResources
        /// also returns 0 when the query fails.
        /// </summary>
        public static int GetGDICount(IntPtr handle)
        {
            return EnvironmentUtils.GetGuiResources(handle, 0);
        }
        public static int GetUserCount(IntPtr handle)
        {
            return EnvironmentUtils.GetGuiResources(handle, 1);
        }
        /// <summary>
        /// GetLocalUsers rewrites domain users to UPN only for UPN; any other value keeps the
        /// "DOMAIN\name" form.
        /// </summary>
        public enum AdAccountBehavior
        {
            SAM,
            UPN
        }
        /// <summary>
        /// For accounts that have a stored identity, selects whether GetLocalUsers lists the
        /// Windows name, the stored name, or both.
        /// </summary>
        public enum InternetAccountBehavior
        {
            LocalAccount,
            InternetAccount,
            Both
        }

        #region private
        /// <summary>
        /// Numbering starts at 1 to match the Win32 SID_NAME_USE values, which is how the SIDType
        /// value read from WMI is compared against SidTypeUser.
        /// </summary>
        private enum SID_NAME_USE
        {
            SidTypeUser = 1,
            SidTypeGroup,
            SidTypeDomain,
            SidTypeAlias,
            SidTypeWellKnownGroup,
            SidTypeDeletedAccount,
            SidTypeInvalid,
            SidTypeUnknown,
            SidTypeComputer,
            SidTypeLabel
        }
        #endregion
    }

    /// <summary>
    /// ユーザーの名前情報を格納するクラスです。
    /// </summary>
    public class User : IComparable<User>
    {
        public String Name { get; internal set; }
        public String Domain { get; internal set; }
        public Boolean IsDomain { get; internal set; }
        public String DownLebel
        {
            get
            {
                if (IsDomain)
                {
                    if (Name.Contains("@")) return Name;
                    return Domain + "\\" + Name;
                }
                else
                {
                    return Name;
                }
            }
        }

        public User(String name, String domain, bool isdomain)
        {
            this.Name = name;
            this.Domain = domain;
            this.IsDomain = isdomain;
        }

        /// <summary>
        /// Exact, case-sensitive match on all three fields, unlike the case-insensitive ordering in
        /// CompareTo.
        /// </summary>
        public Boolean IsSame(User user)
        {
            return (Name == user.Name && Domain == user.Domain && IsDomain == user.IsDomain);
        }

        /// <summary>
        /// The new User is separate, so later internal changes to one copy do not affect the other.
        /// </summary>
        public User Copy()
        {
            return new User(this.Name, this.Domain, this.IsDomain);
        }

        /// <summary>
        /// A non-null other sorts before null, a null DownLebel sorts after a non-null one, and
        /// otherwise the lowercased DownLebel strings are compared.
        /// </summary>
        public Int32 CompareTo(User other)
        {
            if (other == null)
            {
                return -1;
            }
            if (this.DownLebel == null)
            {
                return 1;
            }
            if (other.DownLebel == null)
            {
                return -1;
            }

            // string.CompareTo uses the current culture's rules, so the order can vary with
            // culture even after lowercasing.
            return this.DownLebel.ToLower().CompareTo(other.DownLebel.ToLower());
        }

    }
}
