/*
 * Helpers for Azure AD accounts. The S-1-12-1- SID prefix marks an Azure AD identity, list names
 * for such SIDs get an AzureAD\ domain part, and the machine's join state is read from the
 * CloudDomainJoin registry key.
 */
using Microsoft.Win32;
using System;
using System.Security.Principal;

namespace Misaria.Norterel.FidoStandalone.Common.Environment
{
    /// <summary>
    /// Azure AD（Entra ID）アカウントの判定と一覧表示名の整形。
    /// </summary>
    public static class AzureAdIdentityHelper
    {
        private const string AzureAdSidPrefix = "S-1-12-1-";
        private const string AzureAdDomain = "AzureAD";
        private const string JoinInfoKey = @"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo";

        /// <summary>Azure AD アカウントの SID（S-1-12-1-…）か</summary>
        public static bool IsAzureAdSid(SecurityIdentifier sid)
        {
            return sid != null && sid.Value.StartsWith(AzureAdSidPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 一覧表示用のアカウント名。Azure AD の SID でドメイン部の無い名前には "AzureAD\" を付ける。
        /// 名前が無ければ null。
        /// </summary>
        public static string FormatListDisplayName(string sid, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (sid != null
                && sid.StartsWith(AzureAdSidPrefix, StringComparison.OrdinalIgnoreCase)
                && name.IndexOf('\\') < 0)
            {
                return AzureAdDomain + "\\" + name;
            }
            return name;
        }

        /// <summary>このコンピューターが Azure AD に参加しているか（JoinInfo にテナント情報があるか）</summary>
        public static bool IsAzureAdJoinedComputer()
        {
            // The 64-bit registry view is opened explicitly so that a 32-bit process reads the
            // real key rather than a redirected one. A missing key, or one with no subkeys, means
            // not joined.
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = hklm.OpenSubKey(JoinInfoKey))
            {
                return key != null && key.SubKeyCount > 0;
            }
        }
    }
}
