using System.Collections.Generic;
using Misaria.Norterel.FidoStandalone.Common.Define;

namespace Misaria.Norterel.FidoStandalone.Common.Export
{
    /// <summary>
    /// Config bundleの payload 本体。
    /// settings と全ユーザーの credential を含める。
    /// </summary>
    public class ConfigBundlePayload
    {
        /// <summary>全体設定 (StandaloneSettingDefine)</summary>
        public StandaloneSettingDefine Settings { get; set; }

        /// <summary>ユーザー credential の一覧</summary>
        public List<ConfigBundleUserEntry> UserCredentials { get; set; } = new List<ConfigBundleUserEntry>();

        /// <summary>管理者 credential（存在しない場合は null）</summary>
        public StandaloneUserCredential AdminCredential { get; set; }

        /// <summary>マスター credential（存在しない場合は null）</summary>
        public StandaloneUserCredential MasterCredential { get; set; }
    }

    /// <summary>
    /// 個別ユーザーの credential エントリ。
    /// UserName は参考情報として含めるが、復元時は SID 解決を優先する。
    /// </summary>
    public class ConfigBundleUserEntry
    {
        /// <summary>ユーザーSID</summary>
        public string UserId { get; set; }

        /// <summary>ユーザー名（表示・SID解決失敗時のフォールバック用）</summary>
        public string UserName { get; set; }

        /// <summary>認証対象種別 (LocalUser / AzureAD / MicrosoftAccount)</summary>
        public string AuthTargetType { get; set; }

        /// <summary>credential データ本体</summary>
        public StandaloneUserCredential Credential { get; set; }
    }
}
