namespace Misaria.Norterel.FidoStandalone.Common.Security
{
    /// <summary>
    /// 復旧コード検証処理が返しうる結果状態。
    /// </summary>
    public enum RecoveryCodeVerifyStatus
    {
        /// <summary>復旧コードが復号されたPIN一致行と一致し、未使用である。</summary>
        Succeeded,
        /// <summary>復旧コードに一致するレコードがない。</summary>
        NotMatched,
        /// <summary>復旧コードは一致したものの、既に使用済みである。</summary>
        AlreadyUsed,
        /// <summary>復旧コードが未発行（復旧コードログオン未有効）。</summary>
        NotIssued
    }
}
