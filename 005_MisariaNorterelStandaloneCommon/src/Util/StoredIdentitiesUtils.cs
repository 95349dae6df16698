/*
 * Builds, once per process, a cached list of local accounts that are linked to an internet
 * identity, and answers lookups against it by internet name, SID or local account name.
 * SetStoredIdentitiesItems enumerates normal user accounts with NetUserEnum and asks
 * NetUserGetInfo at level 24 for each one. It keeps those whose identity flag is set and whose
 * principal name is non-empty, storing the SID as a string. Every public method calls it first,
 * and the list is published only after a complete build, so a failed build leaves it unset and the
 * next call tries again. The cache is never refreshed afterwards.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Misaria.Norterel.Standalone.Common.Util
{
    public static class StoredIdentitiesUtils
    {
        class StoredIdentitiesItem
        {
            public StoredIdentitiesItem(string localAccountName, string provider, string internetName, string sid)
            {
                LocalAccountName = localAccountName;
                InternetName = internetName;
                Provider = provider;
                Sid = sid;
            }

            public string Sid { get; private set; }
            public string LocalAccountName { get; private set; }
            public string InternetName { get; private set; }
            public string Provider { get; private set; }
        }

        /// <summary>
        /// volatile lets the unlocked check in SetStoredIdentitiesItems see a fully built list
        /// published by another thread.
        /// </summary>
        private static volatile List<StoredIdentitiesItem> storedIdentitiesItems = null;
        private static volatile object storedIdentitiesItemsLockObj = new object();


        private static void SetStoredIdentitiesItems()
        {
            // Double-checked: the fast path skips the lock once the list is built, and the second
            // check inside the lock stops threads that waited on it from building again.
            if (storedIdentitiesItems != null) return;
            lock (storedIdentitiesItemsLockObj)
            {
                if (storedIdentitiesItems != null) return;

                var items = new List<StoredIdentitiesItem>();

                var ptrAll = IntPtr.Zero;

                int readed;
                int total;
                int resume;
                int status;
                NetUserUtils.USER_INFO_0[] arr = null;
                var users = new List<NetUserUtils.USER_INFO_0>();
                // Repeats only while the API reports ERROR_MORE_DATA; with MAX_PREFERRED_LENGTH
                // the API allocates room for every entry in one buffer.
                do
                {
                    try
                    {
                        status = NetUserUtils.NetUserEnum(
                            null, 0, NetUserUtils.FILTER_NORMAL_ACCOUNT,
                            out ptrAll, NetUserUtils.MAX_PREFERRED_LENGTH,
                            out readed, out total, out resume);

                        if ((status == NetUserUtils.NERR_Success) || (status == NetUserUtils.ERROR_MORE_DATA))
                        {
                            // Names are copied to managed strings here, before the finally block
                            // frees ptrAll.
                            NetUserUtils.MarshalUnmananagedArray2Struct<NetUserUtils.USER_INFO_0>(ptrAll, readed, out arr);
                            users.AddRange(arr);
                        }
                        else
                            throw new InvalidOperationException("NetUserEnum failed. status:" + status);
                    }
                    finally
                    {
                        if (ptrAll != IntPtr.Zero)
                        {
                            NetUserUtils.NetApiBufferFree(ptrAll);
                            ptrAll = IntPtr.Zero;
                        }
                    }
                } while (status == NetUserUtils.ERROR_MORE_DATA);

                // Per-user details are queried for the entries of every NetUserEnum call.
                {
                    foreach (var user in users)
                    {
                        var ptrUserGetInfo = IntPtr.Zero;
                        try
                        {
                            var getInfoStatus = NetUserUtils.NetUserGetInfo(null, user.usri0_name, 24, out ptrUserGetInfo);

                            // A user whose details cannot be read is skipped rather than failing
                            // the whole build.
                            if (getInfoStatus != NetUserUtils.NERR_Success) continue;
                            var info = (NetUserUtils.USER_INFO_24)Marshal.PtrToStructure(ptrUserGetInfo, typeof(NetUserUtils.USER_INFO_24));

                            var sid = (string)null;
                            // Must run before the finally block frees ptrUserGetInfo, because the
                            // SID pointer lies inside that buffer.
                            bool succ = NetUserUtils.ConvertSidToStringSid(info.usri24_user_sid, out sid);

                            // Accounts without an internet identity are dropped here, so every
                            // cached item has a non-empty InternetName.
                            if (succ && info.usri24_internet_identity &&
                                !string.IsNullOrEmpty(info.usri24_internet_principal_name))
                            {
                                items.Add(new StoredIdentitiesItem(user.usri0_name, info.usri24_internet_provider_name, info.usri24_internet_principal_name, sid));
                            }
                        }

                        finally
                        {
                            if (ptrUserGetInfo != IntPtr.Zero)
                            {
                                NetUserUtils.NetApiBufferFree(ptrUserGetInfo);
                                ptrUserGetInfo = IntPtr.Zero;
                            }
                        }
                    }
                }

                // Assigned only after the list is complete, so readers never see a partial list.
                storedIdentitiesItems = items;
            }
        }

        /// <summary>
        /// このメソッドは、Microsoftアカウントのプロバイダ無しの
        /// メールアドレス文字列を、見つかった場合に プロバイダ\メールアドレス の
        /// 書式に変換するメソッドである。
        /// For Windows7用の機能のため、二回目より処理速度比較的速い。
        /// </summary>
        public static string ConvertMailAddressToFullAccountName(string internetName)
        {
            // Runs before the null check, so a failed build throws even for a null argument;
            // unlike the SID lookups below, errors here are not caught.
            SetStoredIdentitiesItems();
            if (internetName == null) return null;
            foreach (var d in storedIdentitiesItems)
            {
                // ToLower uses the current culture, while GetLocalSidByInternetName compares with
                // OrdinalIgnoreCase.
                if (
                    (d.InternetName != null)
                    && (d.InternetName != "")
                    && (d.InternetName.ToLower() == internetName.ToLower())
                )
                {
                    // Example: provider "MicrosoftAccount" and internet name N give
                    // "MicrosoftAccount\N"; a null provider gives "\N".
                    return d.Provider + "\\" + d.InternetName;
                }
            }
            return null;
        }

        //---■追加分---
        public static string GetLocalSidByInternetName(string internetName)
        {
            if (string.IsNullOrEmpty(internetName)) { return null; }
            // Build errors become null here instead of exceptions, and the first matching item
            // wins.
            var items = SafeGetStoredIdentitiesItems();
            if (items == null) { return null; }

            foreach (var item in items)
            {
                if (!string.IsNullOrEmpty(item.InternetName)
                    && item.InternetName.Equals(internetName, StringComparison.OrdinalIgnoreCase)
                )
                {
                    return item.Sid;
                }
            }

            return null;
        }

        /// <summary>
        /// Microsoft アカウントのSIDからMicrosoft アカウントの場合「MicrosoftAccount\<MailAddress>」を返す。
        /// </summary>
        /// <param name="sid"></param>
        /// <returns>該当アカウントが見つる場合は「MicrosoftAccount\<MailAddress>」, それ以外ではnullを帰す</returns>
        public static string GetFullAccountNameBySid(string sid)
        {
            if (string.IsNullOrEmpty(sid)) { return null; }
            var items = SafeGetStoredIdentitiesItems();
            if (items == null) { return null; }

            foreach (var item in items)
            {
                if (item.Sid == sid && !string.IsNullOrEmpty(item.InternetName))
                {
                    // An empty or null provider falls back to "MicrosoftAccount"; SIDs are
                    // compared with ==, so case matters.
                    return (string.IsNullOrEmpty(item.Provider) ? "MicrosoftAccount" : item.Provider) + "\\" + item.InternetName;
                }
            }
            return null;
        }

        /// <summary>
        /// 保存済みのアカウント情報一覧を取得する。取得に失敗した場合はnullを返す。
        /// </summary>
        private static List<StoredIdentitiesItem> SafeGetStoredIdentitiesItems()
        {
            // Catches every exception from the native calls and the build, including the
            // InvalidOperationException from a failed NetUserEnum.
            try
            {
                SetStoredIdentitiesItems();
                return storedIdentitiesItems;
            }
            catch
            {
                return null;
            }
        }
        //---■追加分---#

        /// <summary>指定のSIDに対して、storeされているVarified InternetNameを取得する。見つからなければnullを返す。</summary>
        public static string GetStoredUserNameBySid(string sid)
        {
            var res = GetStoredUserNamesBySid(sid);
            // With several matches, the first in account enumeration order is returned; with none,
            // the result is null.
            if (res == null || res.Length <= 0) return null;
            return res[0];
        }

        /// <summary>指定のSIDに対して、storeされているVarified InternetNameを取得する。見つからなければ空の配列を返す。</summary>
        public static string[] GetStoredUserNamesBySid(string sid)
        {
            SetStoredIdentitiesItems();
            var ary = new List<string>();
            foreach (var d in storedIdentitiesItems)
            {
                // Uses an exact, case-sensitive string comparison, and errors from the build
                // propagate to the caller.
                if (d.Sid == sid)
                {
                    ary.Add(d.InternetName);
                }
            }
            return ary.ToArray();
        }

        /// <summary>
        /// 指定したユーザ名に紐づくstoreされているVarified InternetNameを取得する。見つからなければnullを返す。
        /// </summary>
        public static string GetStoredUserNameByUserName(string userName)
        {
            var res = GetStoredUserNamesByUserName(userName);
            if (res == null || res.Length <= 0)
                return null;
            return res[0];
        }

        /// <summary>
        /// 指定したユーザ名に紐づくstoreされているVarified InternetNameを取得する。見つからなければ空の配列を返す。
        /// </summary>
        public static string[] GetStoredUserNamesByUserName(string userName)
        {
            SetStoredIdentitiesItems();
            var ary = new List<string>();
            // A null userName returns an empty array, but only after the cache has been built.
            if (userName != null)
            {
                foreach (var d in storedIdentitiesItems)
                {
                    // Compared case-insensitively through the culture-sensitive ToLower, and every
                    // item for that account is returned.
                    if (
                        (d.LocalAccountName != null)
                        && (d.LocalAccountName.ToLower() == userName.ToLower())
                    )
                    {
                        ary.Add(d.InternetName);
                    }
                }
            }
            return ary.ToArray();
        }

        /// <summary>
        /// この端末に登録されたMicrosoftユーザー情報の
        /// Varified InternetNameをすべて取得する
        /// </summary>
        public static string[] GetStoredUserNamesAll()
        {
            SetStoredIdentitiesItems();
            var ary = new List<string>();
            foreach (var d in storedIdentitiesItems)
            {
                // Each entry is non-empty because the build keeps only items with a principal
                // name.
                ary.Add(d.InternetName);
            }
            return ary.ToArray();
        }
    }
}
