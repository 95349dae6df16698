/*
 * Result holder returned by RecoveryCodeManager.Verify; MatchedEntry stays null for NotIssued and
 * NotMatched.
 */
using Misaria.Norterel.FidoStandalone.Common.Define;

namespace Misaria.Norterel.FidoStandalone.Common.Security
{
    /// <summary>
    /// 復旧コード検証結果。Succeeded / AlreadyUsed のとき MatchedEntry に一致した行が入る。
    /// </summary>
    public class RecoveryCodeVerifyResult
    {
        public RecoveryCodeVerifyStatus Status { get; set; }

        public StandaloneRecoveryCodeEntry MatchedEntry { get; set; }
    }
}
