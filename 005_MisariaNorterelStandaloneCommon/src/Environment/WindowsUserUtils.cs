using System.Security.Principal;

namespace Misaria.Norterel.Standalone.Common.Environment
{
    /// <summary>
    /// Windows アカウント名と SID の変換。
    /// </summary>
    public static class WindowsUserUtils
    {
        /// <summary>
        /// アカウント名（DOMAIN\user, UPN 等）を SID 文字列に変換する。解決できない場合（オフライン等）は例外。
        /// </summary>
        public static string ConvertAccountToSid(string accountName)
        {
            return ((SecurityIdentifier)new NTAccount(accountName).Translate(typeof(SecurityIdentifier))).Value;
        }
    }
}
