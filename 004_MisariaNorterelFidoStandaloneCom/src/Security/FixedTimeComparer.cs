/*
 * Compares two byte arrays in time that depends on their lengths, not on where they differ.
 */
namespace Misaria.Norterel.FidoStandalone.Common.Security
{
    /// <summary>
    /// 秘密値の比較（一致しない位置で処理時間が変わらない固定時間比較）。
    /// </summary>
    internal static class FixedTimeComparer
    {
        internal static bool FixedTimeEquals(byte[] a, byte[] b)
        {
            // Lengths 3 and 4 give diff 7, so arrays of different length never match; both arrays
            // must be non-null.
            var diff = a.Length ^ b.Length;
            for (var i = 0; i < a.Length && i < b.Length; i++)
            {
                diff |= a[i] ^ b[i];
            }
            return diff == 0;
        }
    }
}
