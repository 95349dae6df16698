/*
 * Thin wrappers over DPAPI with machine scope and no extra entropy. Any process on the same
 * machine can unprotect the bytes, and data protected on one machine cannot be unprotected on
 * another.
 */
using System.Security.Cryptography;

namespace Misaria.Norterel.FidoStandalone.Common.Security
{
    /// <summary>
    /// データファイル（*.cred.enc, recovery_codes.enc）の DPAPI 保護。
    /// サービス・CP・管理ツールが同じファイルを読むため LocalMachine スコープを使う。
    /// </summary>
    public static class DpapiUtils
    {
        public static byte[] Protect(byte[] plain)
        {
            return ProtectedData.Protect(plain, null, DataProtectionScope.LocalMachine);
        }

        public static byte[] Unprotect(byte[] encrypted)
        {
            return ProtectedData.Unprotect(encrypted, null, DataProtectionScope.LocalMachine);
        }
    }
}
