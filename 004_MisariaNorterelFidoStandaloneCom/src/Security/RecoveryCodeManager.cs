/*
 * Issues and checks one-time recovery codes. Generate draws codes from a cryptographic random
 * source and stores only a per-code salt and a PBKDF2-SHA256 hash under one shared iteration
 * count, handing back the plain codes once. Verify normalizes the input and re-derives the hash
 * against each stored entry until one matches. It reports whether that entry is unused or already
 * used. Both sides hash the Normalize output, so separators and letter case in a typed code do not
 * matter.
 */
using Misaria.Norterel.FidoStandalone.Common.Define;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Misaria.Norterel.FidoStandalone.Common.Security
{
    /// <summary>
    /// 復旧コードの生成・照合。平文は保存せず、行ごとのソルトで PBKDF2-SHA256 したハッシュのみを持つ。
    /// 使用済みにするのは MachineRecoveryCodeStore.MarkUsed（Verify は照合のみ）。
    /// </summary>
    public static class RecoveryCodeManager
    {
        // 読み違えやすい文字（0/O, 1/I/L）を除いた英数字
        private const string CodeAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
        /// <summary>
        /// Three groups of four characters give codes like ABCD-EFGH-JKMN: 12 significant
        /// characters, 14 with separators.
        /// </summary>
        private const int GroupCount = 3;
        private const int GroupLength = 4;
        private const int SaltLength = 16;
        private const int HashLength = 32;

        /// <summary>未使用（UsedAt が null）の件数。</summary>
        public static int RemainingCount(StandaloneRecoveryCodes codes)
        {
            // A null store or a null list counts as zero remaining.
            return codes?.Codes?.Count(c => c.UsedAt == null) ?? 0;
        }

        /// <summary>
        /// count 件の復旧コードを生成する。plainCodes は発行時に一度だけ表示するための平文（XXXX-XXXX-XXXX）。
        /// </summary>
        public static (StandaloneRecoveryCodes codes, IEnumerable<string> plainCodes) Generate(
            string issuerSid, int count, int iterations)
        {
            var codes = new StandaloneRecoveryCodes
            {
                Algorithm = "PBKDF2-SHA256",
                Iterations = iterations,
                IssuedAt = DateTime.UtcNow,
                IssuedBy = issuerSid,
            };
            var plainCodes = new List<string>(count);

            using (var rng = RandomNumberGenerator.Create())
            {
                for (var i = 0; i < count; i++)
                {
                    // The hash is taken over the normalized form, so the dashes in the shown code
                    // are not part of it.
                    var plain = NewCode(rng);
                    var salt = new byte[SaltLength];
                    rng.GetBytes(salt);

                    codes.Codes.Add(new StandaloneRecoveryCodeEntry
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        Salt = Convert.ToBase64String(salt),
                        Hash = Convert.ToBase64String(Derive(Normalize(plain), salt, iterations)),
                    });
                    plainCodes.Add(plain);
                }
            }

            return (codes, plainCodes);
        }

        /// <summary>
        /// 入力コードを照合する。使用済みへの更新は行わない。
        /// </summary>
        public static RecoveryCodeVerifyResult Verify(StandaloneRecoveryCodes store, string code, string clientName)
        {
            // A missing or empty list reports NotIssued, which is distinct from a wrong code.
            if (store?.Codes == null || store.Codes.Count == 0)
            {
                return new RecoveryCodeVerifyResult { Status = RecoveryCodeVerifyStatus.NotIssued };
            }

            var normalized = Normalize(code);
            // A code with no letters or digits, such as "--", is NotMatched without hashing
            // anything.
            if (normalized.Length > 0)
            {
                foreach (var entry in store.Codes)
                {
                    var expected = Convert.FromBase64String(entry.Hash);
                    // The iteration count is the store-wide value, so every entry must have been
                    // hashed with store.Iterations.
                    var actual = Derive(normalized, Convert.FromBase64String(entry.Salt), store.Iterations);
                    if (!FixedTimeComparer.FixedTimeEquals(expected, actual)) continue;

                    // Matching a used entry still returns it, as AlreadyUsed, so callers can tell
                    // a reused code from a wrong one.
                    return new RecoveryCodeVerifyResult
                    {
                        Status = entry.UsedAt == null ? RecoveryCodeVerifyStatus.Succeeded : RecoveryCodeVerifyStatus.AlreadyUsed,
                        MatchedEntry = entry,
                    };
                }
            }

            return new RecoveryCodeVerifyResult { Status = RecoveryCodeVerifyStatus.NotMatched };
        }

        private static string NewCode(RandomNumberGenerator rng)
        {
            var sb = new StringBuilder();
            var buf = new byte[4];
            for (var g = 0; g < GroupCount; g++)
            {
                if (g > 0) sb.Append('-');
                for (var i = 0; i < GroupLength; i++)
                {
                    rng.GetBytes(buf);
                    // Each character takes four random bytes reduced modulo the length of the
                    // 31-character alphabet.
                    sb.Append(CodeAlphabet[(int)(BitConverter.ToUInt32(buf, 0) % (uint)CodeAlphabet.Length)]);
                }
            }
            return sb.ToString();
        }

        // 区切り・空白・大小文字の違いは無視する
        private static string Normalize(string code)
        {
            if (string.IsNullOrEmpty(code)) return string.Empty;
            // Drops anything that is not a letter or digit and upper-cases the rest: " abcd-efgh
            // jkmn " becomes "ABCDEFGHJKMN".
            return new string(code.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        }

        private static byte[] Derive(string normalizedCode, byte[] salt, int iterations)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(normalizedCode), salt, iterations, HashAlgorithmName.SHA256))
            {
                // Takes 32 bytes, the length of the stored hash, so the fixed-time compare sees
                // equal lengths.
                return pbkdf2.GetBytes(HashLength);
            }
        }
    }
}
