/*
 * WCF result of verifying an assertion, carrying success and error text plus password and AAGUID
 * values that are set only on success. It also reports the matched recovery code and its status,
 * an optional failure reason, and master-key details.
 */
using System.Runtime.Serialization;
using Misaria.Norterel.FidoStandalone.Common.Security;

namespace Misaria.Norterel.FidoStandalone.Common.Wcf
{
    [DataContract]
    public class StandaloneVerifyResult
    {
        [DataMember] public bool Success { get; set; }
        [DataMember] public string ErrorMessage { get; set; }

        // ── 検証成功時のみ設定 ──
        [DataMember] public string CryptedPasswordHmac { get; set; }
        [DataMember] public string CryptedPasswordAaguid { get; set; }
        [DataMember] public byte[] CredentialAaguid { get; set; }
        [DataMember] public string CryptedPasswordRemoteMachine { get; set; }
        [DataMember] public string MatchedRecoveryCodeId { get; set; }
        /// <summary>
        /// Nullable, so having no recovery-code status is distinct from every enum value.
        /// </summary>
        [DataMember] public RecoveryCodeVerifyStatus? RecoveryCodeStatus { get; set; }

        [DataMember] public AssertionVerifyFailureReason? VerifyFailureReason { get; set; }
        /// <summary>
        /// 認証したデバイス情報がマスタキーだったか</summary>
        [DataMember] public bool IsMasterKey { get; set; }
        /// <summary>
        /// 認証したデバイスが登録されていたデバイス名</summary>
        [DataMember] public string MasterDeviceName { get; set; }
        [DataMember] public bool AllowMasterKeyPasswordCache { get; set; }
    }
}
