/*
 * Signs and checks a config bundle payload with HMAC-SHA256. Compute serializes the payload to
 * compact JSON and hashes it with ConfigBundleHmacKey. Verify recomputes that value and compares
 * the bytes in fixed time.
 */
using Misaria.Norterel.FidoStandalone.Common.Security;
using Newtonsoft.Json;
using System;
using System.Security.Cryptography;
using System.Text;

namespace Misaria.Norterel.FidoStandalone.Common.Export
{
    /// <summary>
    /// ConfigBundle の payload に付ける HMAC-SHA256 署名。
    /// payload を再シリアライズした JSON（インデント無し）を正規形として ConfigBundleHmacKey で署名する。
    /// </summary>
    public static class ConfigBundleSigning
    {
        /// <summary>署名値（Base64）を返す。</summary>
        public static string Compute(ConfigBundlePayload payload)
        {
            // The signature covers this serializer output. Renaming, reordering or adding payload
            // properties, or changing serializer settings, changes the value and makes earlier
            // bundles fail Verify.
            var canonical = JsonConvert.SerializeObject(payload, Formatting.None);
            using (var hmac = new HMACSHA256(ConfigBundleHmacKey.Key))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical)));
            }
        }

        /// <summary>署名値が payload と一致するか（固定時間比較）。</summary>
        public static bool Verify(ConfigBundlePayload payload, string value)
        {
            if (payload == null || string.IsNullOrEmpty(value)) return false;

            byte[] expected = Convert.FromBase64String(Compute(payload));
            byte[] actual;
            try
            {
                // Malformed Base64 counts as a mismatch rather than an error; a well-formed value
                // of the wrong length fails in the comparer.
                actual = Convert.FromBase64String(value);
            }
            catch (FormatException)
            {
                return false;
            }

            return FixedTimeComparer.FixedTimeEquals(expected, actual);
        }
    }
}
