using Misaria.Norterel.Standalone.Common.Environment;
using System;
using System.Security.Principal;

namespace Misaria.Norterel.FidoStandalone.Common.Environment
{
    /// <summary>
    /// 入力されたアカウント名（DOMAIN\user, COMPUTER\user, AzureAD\user, UPN 等）を SID と正規名に解決する。
    /// </summary>
    public static class AccountNameResolver
    {
        public class ResolvedAccount
        {
            public string Sid { get; set; }

            /// <summary>SID から引き直した DOMAIN\user 形式の名前</summary>
            public string NormalizedName { get; set; }
        }

        /// <summary>解決できなければ null。</summary>
        public static ResolvedAccount Resolve(string qualified)
        {
            if (string.IsNullOrWhiteSpace(qualified)) return null;

            string sid;
            try
            {
                sid = WindowsUserUtils.ConvertAccountToSid(qualified);
            }
            catch (Exception)
            {
                return null;
            }
            if (string.IsNullOrEmpty(sid)) return null;

            string normalized;
            try
            {
                normalized = ((NTAccount)new SecurityIdentifier(sid).Translate(typeof(NTAccount))).Value;
            }
            catch (Exception)
            {
                // If the reverse lookup fails, the typed name is kept, so NormalizedName may still
                // be in the input's form, such as a UPN.
                normalized = qualified;
            }

            return new ResolvedAccount { Sid = sid, NormalizedName = normalized };
        }
    }
}
