/*
 * Decodes YubiKey ModHex text into bytes, two characters per byte, and throws YubicoOtpException
 * with BadOtp on malformed input.
 */
using System;

namespace Misaria.Norterel.Standalone.Common.YubiKey
{
    public static class YubicoOtpUtils
    {
        /// <summary>
        /// ModHex の文字表（0x0～0xF に対応）
        /// </summary>
        private const string ModHexAlphabet = "cbdefghijklnrtuv";

        /// <summary>
        /// ModHex 文字列をバイト列に変換する（2文字で1バイト、32文字なら16バイト）。
        /// </summary>
        public static byte[] ConvertModHexToBinary(string modHex)
        {
            // Null and odd lengths are rejected; an empty string passes and gives an empty array.
            if (modHex == null || modHex.Length % 2 != 0)
            {
                throw new YubicoOtpException(YubicoOtpVerifyResult.BadOtp, "modHex length is invalid.");
            }

            var result = new byte[modHex.Length / 2];
            for (int i = 0; i < result.Length; i++)
            {
                // A character's position in the alphabet is its nibble value, with case ignored:
                // 'c' gives 0 and 'v' gives 15.
                int high = ModHexAlphabet.IndexOf(char.ToLowerInvariant(modHex[i * 2]));
                int low = ModHexAlphabet.IndexOf(char.ToLowerInvariant(modHex[i * 2 + 1]));
                if (high < 0 || low < 0)
                {
                    throw new YubicoOtpException(YubicoOtpVerifyResult.BadOtp, "modHex contains an invalid character.");
                }
                // The first character is the high nibble, so "vc" gives (15 << 4) | 0 = 0xF0.
                result[i] = (byte)((high << 4) | low);
            }

            return result;
        }
    }
}
