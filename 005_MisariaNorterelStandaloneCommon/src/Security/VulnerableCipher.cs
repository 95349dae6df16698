/*
 * Provides a reversible byte transform keyed by a one-byte seed, used here to decode constants
 * such as CertHash. Each output byte is the input byte XORed with a running key byte. After each
 * byte, the key becomes its own 8-bit left rotation by 5 XORed with that byte's plaintext value,
 * in both directions. Encrypt and Decrypt therefore evolve the same key sequence and invert each
 * other for the same seed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Misaria.Norterel.Standalone.Common.Security
{
    /// <summary>
    /// 脆弱な暗号化/複号類クラス
    /// </summary>
    public static class VulnerableCipher
    {
        /// <summary>
        /// 暗号化処理
        /// </summary>
        /// <param name="seed">種</param>
        /// <param name="baseCode">元になるコード</param>
        /// <returns>暗号化後の文字列</returns>
        public static byte[] Encrypt(byte seed, byte[] baseCode)
        {
            // Encodes raw bytes.
            return Convert(seed, baseCode, false);
        }

        /// <summary>
        /// 暗号化処理
        /// </summary>
        /// <param name="seed">種</param>
        /// <param name="baseCode">元になるコード</param>
        /// <returns>暗号化後の文字列</returns>
        public static byte[] Encrypt(byte seed, string baseCode)
        {
            // The string is taken as UTF-8 bytes before encoding, which matches DecryptString's
            // decoding.
            return Encrypt(seed, Encoding.UTF8.GetBytes(baseCode));
        }

        /// <summary>
        /// 複合化処理
        /// </summary>
        /// <param name="seed">種</param>
        /// <param name="baseCode">元になるコード</param>
        /// <returns>復号後の文字列</returns>
        public static byte[] Decrypt(byte seed, byte[] baseCode)
        {
            return Convert(seed, baseCode, true);
        }

        /// <summary>
        /// 複合化処理
        /// </summary>
        /// <param name="seed">種</param>
        /// <param name="baseCode">元になるコード</param>
        /// <returns>復号後の文字列</returns>
        public static string DecryptString(byte seed, byte[] baseCode)
        {
            // The decoded bytes are read as UTF-8.
            return Encoding.UTF8.GetString(Decrypt(seed, baseCode));
        }

        /// <summary>
        /// 暗号化/複合化処理
        /// </summary>
        /// <param name="seed">種</param>
        /// <param name="baseCode">元になるコード</param>
        /// <param name="type">処理タイプ：false=暗号化 / true = 複合化</param>
        /// <returns>暗号化/複合化後の情報</returns>
        private static byte[] Convert(byte seed, byte[] baseCode, bool type)
        {
            //----------------------
            // 引数チェック
            //----------------------
            if (baseCode == null)
            {
                // Null input gives null; an empty array gives an empty array.
                return null;
            }

            //----------------------
            // 事前処理
            //----------------------
            //種の初期化
            byte blindness = seed;
            // 処理した結果
            var result = new List<byte>();


            //--------------
            // 暗号化/複号化処理
            //--------------
            baseCode.ToList().ForEach(item =>
            {
                // 第１処理
                byte t1 = (byte)(item ^ blindness);
                // Output has the same length and order as the input.
                result.Add(t1);

                // 第２処理 ５ビット左シフトした結果９ビット目までの情報取得
                var t2 = ((blindness << 5) &0xe0) | ((blindness << 5) & 0x1f00) >> 8;

                // 暗号化を行う場合はt1で、複合化を行う場合はbyte配列で受け取った値をXOR
                int xor;
                // When decoding, t1 is the recovered plaintext; when encoding, item is the
                // plaintext. Either way the next key is computed from the plaintext byte.
                if (type == true)
                {
                    // Worked example with seed 0x01 and plaintext 0x41: encoding gives 0x41 ^ 0x01
                    // = 0x40, and the next key is 0x20 ^ 0x41 = 0x61. Decoding 0x40 gives 0x41 and
                    // reaches the same next key, 0x61.
                    xor = t2 ^ t1;
                }
                else
                {
                    xor = t2 ^ item;
                }
                // The int result fits in a byte, because both t2 and the XORed byte are below
                // 0x100.
                blindness = (byte)xor;
            });
            return result.ToArray();
        }
    }
}
