/*
 * WCF result of issuing recovery codes: success flag, the plain codes returned to the caller, an
 * error message, and a count of discarded codes.
 */
using System.Runtime.Serialization;


namespace Misaria.Norterel.FidoStandalone.Common.Wcf
{
    /// <summary>
    /// IssueAndStoreRecoveryCodes の戻り値。
    ///   状態遷移は SetMasterKeyState で別管理なので、ここでは発行成否だけ返す。
    /// </summary>
    [DataContract]
    public class StandaloneRecoveryCodeIssueResult
    {

        [DataMember] public bool Success { get; set; }

        [DataMember] public string[] PlainCodes { get; set; }

        [DataMember] public string ErrorMessage { get; set; }
        /// <summary>
        /// 再発行時に破棄された旧コードの数。新規発行時は0。
        /// </summary>
        [DataMember] public int PreviousRemaining { get; set; }
    }
}
