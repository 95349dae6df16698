/*
 * Exception that carries a YubicoOtpVerifyResult so that callers can tell why the OTP failed;
 * ModHex decoding throws it with BadOtp.
 */
using System;

namespace Misaria.Norterel.Standalone.Common.YubiKey
{
    /// <summary>
    /// OTP の検証に失敗したときの例外。Result に検証結果を持つ。
    /// </summary>
    public class YubicoOtpException : Exception
    {
        public YubicoOtpVerifyResult Result { get; private set; }

        public YubicoOtpException(YubicoOtpVerifyResult result, string message)
            : base(message)
        {
            Result = result;
        }
    }
}
