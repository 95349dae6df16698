namespace Misaria.Norterel.Standalone.Common.YubiKey
{
    /// <summary>
    /// Yubico OTP Challenge-Response validation result
    /// </summary>
    public enum YubicoOtpVerifyResult
    {
        /// <summary>
        /// Parameter Error
        /// </summary>
        Unknown = -1,

        /// <summary>
        /// Success, OTP is valid and correct
        /// </summary>
        Ok = 0,

        /// <summary>
        /// Garbled OTP
        /// </summary>
        BadOtp = 1,

        /// <summary>
        /// Reused OTP
        /// </summary>
        ReplayedOtp = 2,

        /// <summary>
        /// Invalid digital signature
        /// </summary>
        BadSignature = 3,

        /// <summary>
        /// Parameter missing
        /// </summary>
        MissingParameter = 4,

        /// <summary>
        /// Client ID not exists
        /// </summary>
        NoSuchClient = 5,

        /// <summary>
        /// This client is not allowed to verify OTP
        /// </summary>
        OperationNotAllowed = 6,

        /// <summary>
        /// Unexpected error in our server
        /// </summary>
        BackendError = 7,

        /// <summary>
        /// Enough answers weren't gathered (optional)
        /// </summary>
        NotEnoughAnswer = 8,

        /// <summary>
        /// Same nonce value was seen before (optional)
        /// </summary>
        ReplayedRequest = 9
    }
}
