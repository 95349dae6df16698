using System.Runtime.Serialization;

namespace Misaria.Norterel.FidoStandalone.Common.Wcf
{
    /// <summary>
    /// Master鍵 ログオン時 (forUserId 指定時) のみ使用する
    /// アサーション署名検証失敗理由。
    /// フロント署名検証は標準パターン (challenge→フル検証) の単発
    /// フローしか存在しないため HmacSecret方式の RetryReason
    /// (registrationLost / authLost / verifyAuthFailed) は持たず、
    /// 署名検証失敗を直接表現する。
    /// </summary>
    [DataContract]
    public enum AssertionVerifyFailureReason
    {
        /// <summary>
        /// Unexpected comes first, so it is the default value of an unset field.
        /// </summary>
        [EnumMember]
        Unexpected,

        /// <summary>
        /// Members are serialized by name through EnumMember, so renaming one breaks compatibility
        /// with older peers.
        /// </summary>
        [EnumMember]
        ChallengeNotFound,

        [EnumMember]
        ChallengeMismatch,

        [EnumMember]
        RpIdHashMismatch,

        [EnumMember]
        UserPresenceMissing,

        [EnumMember]
        UserVerificationMissing,

        [EnumMember]
        CredentialNotFound,

        [EnumMember]
        SignatureInvalid
    }
}
