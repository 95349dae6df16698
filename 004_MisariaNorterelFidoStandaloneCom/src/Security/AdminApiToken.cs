/*
 * Reads the admin API token from StandalonePathConst.AdminApiTokenFile and checks presented tokens
 * against it. Validate reads the file afresh on every call, so a rewritten token takes effect at
 * once.
 */
using Misaria.Norterel.FidoStandalone.Common.Define;
using System;
using System.IO;
using System.Text;

namespace Misaria.Norterel.FidoStandalone.Common.Security
{
    /// <summary>
    /// 管理者API用トークン（admin_api.token）。ファイルはサービスが生成し、管理者のみ読める。
    /// </summary>
    public static class AdminApiToken
    {
        /// <summary>トークンを読む。ファイルが無い／読めない場合は null。</summary>
        public static string ReadToken()
        {
            try
            {
                var path = StandalonePathConst.AdminApiTokenFile;
                if (!File.Exists(path)) return null;
                // Trim drops surrounding whitespace such as a trailing newline; a file holding
                // only whitespace counts as no token.
                var token = File.ReadAllText(path, Encoding.UTF8).Trim();
                return token.Length == 0 ? null : token;
            }
            catch (Exception)
            {
                // 権限不足（非管理者）など
                return null;
            }
        }

        /// <summary>渡されたトークンがファイルのトークンと一致するか（固定時間比較）。</summary>
        public static bool Validate(string token)
        {
            var expected = ReadToken();
            if (expected == null || string.IsNullOrEmpty(token)) return false;

            return FixedTimeComparer.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(token));
        }
    }
}
