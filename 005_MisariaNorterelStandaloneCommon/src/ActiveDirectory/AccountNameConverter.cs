/*
 * Maps DOMAIN\sam names to UPNs with the Windows TranslateNameW call. When a live lookup fails, it
 * falls back to a cached mapping from AdUpnCacheUtils. Successful lookups can refresh that cache
 * in memory, but the cache is written back only in Dispose, so callers must dispose the converter
 * for updates to persist.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Misaria.Norterel.Standalone.Common.ActiveDirectory
{
    /// <summary>
    /// ドメインアカウント名（DOMAIN\sam）を UPN に変換する。変換結果は UPN キャッシュ（AD.json）にも残す。
    /// </summary>
    public class AccountNameConverter : IDisposable
    {
        #region dllimports
        private const int NameSamCompatible = 2;
        private const int NameUserPrincipal = 8;

        [DllImport("secur32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool TranslateNameW(string accountName, int accountNameFormat, int desiredNameFormat, StringBuilder translatedName, ref uint size);
        #endregion

        private readonly AdUpnCacheDefine cache;
        /// <summary>
        /// Set when ConvertSamToUpn changes the in-memory cache; Dispose saves only when it is set.
        /// </summary>
        private bool cacheChanged = false;

        public AccountNameConverter()
        {
            cache = AdUpnCacheUtils.Define ?? new AdUpnCacheDefine();
        }

        /// <summary>
        /// 入力と同じ並びで UPN を返す。変換できない名前は AD.json の値、それもなければ null。
        /// </summary>
        /// <param name="samNames">DOMAIN\sam 形式の名前</param>
        /// <param name="updateCache">変換できた結果を AD.json に保存するか</param>
        public string[] ConvertSamToUpn(string[] samNames, bool updateCache)
        {
            var result = new string[samNames.Length];
            for (int i = 0; i < samNames.Length; i++)
            {
                var item = cache.ConvertList.Find(x => string.Equals(x.SamAccountName, samNames[i], StringComparison.OrdinalIgnoreCase));
                var upn = TranslateToUpn(samNames[i]);
                // A failed live lookup falls back to the cached UPN, or to null when the name was
                // never cached.
                if (upn == null)
                {
                    result[i] = item?.UserPrincipalName;
                    continue;
                }
                result[i] = upn;
                // Only a new or changed UPN rewrites the cache. When no entry existed,
                // Remove(null) finds nothing and the new entry is simply added.
                if (updateCache && item?.UserPrincipalName != upn)
                {
                    cache.ConvertList.Remove(item);
                    cache.ConvertList.Add(new AdUpnCacheItem { SamAccountName = samNames[i], UserPrincipalName = upn });
                    cacheChanged = true;
                }
            }
            return result;
        }

        private static string TranslateToUpn(string samName)
        {
            // The buffer holds 1024 characters; a longer UPN makes the call return false, and the
            // name falls back to the cache.
            uint size = 1024;
            var buffer = new StringBuilder((int)size);
            try
            {
                return TranslateNameW(samName, NameSamCompatible, NameUserPrincipal, buffer, ref size) ? buffer.ToString() : null;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // AD が使えない環境ではキャッシュのみで変換する
                return null;
            }
        }

        public void Dispose()
        {
            if (cacheChanged)
            {
                AdUpnCacheUtils.Save(cache);
                cacheChanged = false;
            }
        }
    }
}
