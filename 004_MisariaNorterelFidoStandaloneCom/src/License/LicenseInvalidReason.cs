namespace Misaria.Norterel.FidoStandalone.Common.License
{
    /// <summary>
    /// LicenseStatus.Invalid の内訳。期限切れを "期限不一致" と誤った文言で
    /// 報告しないよう、形式検証と署名検証の失敗を区別する。
    /// </summary>
    public enum LicenseInvalidReason
    {
        /// <summary>
        /// None only applies when the licence status is not Invalid.
        /// </summary>
        None = 0,
        FormatError = 1,
        SignatureError = 2
    }
}
