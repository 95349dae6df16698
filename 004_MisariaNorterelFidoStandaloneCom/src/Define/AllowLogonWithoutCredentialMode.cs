namespace Misaria.Norterel.FidoStandalone.Common.Define
{
    /// <summary>
    /// FIDO未登録時ログオン方式
    /// </summary>
    public enum AllowLogonWithoutCredentialMode
    {
        /// <summary>
        /// FIDO強制登録
        /// </summary>
        ForceRegisterCredential = 0x00,
        /// <summary>
        /// FIDO未登録許可
        /// </summary>
        Allowed = 0x01
    }
}
