namespace Misaria.Norterel.Fido2.Network
{
    /// <summary>
    /// Settings a WebAuthn server connector reads: the application ID, the origin, and one endpoint
    /// URL for each start and finish request.
    /// </summary>
    public interface IWebAuthnServerConnectorSetting
    {
        /// <summary>
        /// アプリケーション ID を取得します。
        /// </summary>
        string AppId { get; }

        /// <summary>
        /// The origin を取得します。
        /// </summary>
        string Origin { get; }

        /// <summary>
        /// 登録開始要求のURLを取得します。
        /// </summary>
        string StartRegisterUrl { get; }

        /// <summary>
        /// 登録終了要求のURLを取得します。
        /// </summary>
        string FinishRegisterUrl { get; }

        /// <summary>
        /// 認証開始要求のURLを取得します。
        /// </summary>
        string StartAuthenticateUrl { get; }

        /// <summary>
        /// 認証終了要求のURLを取得します。
        /// </summary>
        string FinishAuthenticateUrl { get; }
    }
}
