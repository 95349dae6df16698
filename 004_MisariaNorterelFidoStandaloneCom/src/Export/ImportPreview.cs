using System.Collections.Generic;
using Misaria.Norterel.FidoStandalone.Common.Define;

namespace Misaria.Norterel.FidoStandalone.Common.Export
{
    /// <summary>
    /// .fidocfg.json 読み込み後のプレビュー情報。
    /// UI 確認ダイアログに表示し、ユーザーが承認したら Apply() に渡す。
    /// </summary>
    public class ImportPreview
    {
        /// <summary>読み込んだファイルパス</summary>
        public string SourceFilePath { get; set; }

        /// <summary>読み込みエラーメッセージ（null = 正常）</summary>
        public string LoadError { get; set; }

        /// <summary>読み込みエラーの分類（UI 表示用）</summary>
        public ImportLoadErrorKind LoadErrorKind { get; set; }

        /// <summary>読み込み失敗時の補足情報（例外メッセージ等、種別に応じた補足）</summary>
        public string LoadErrorDetail { get; set; }

        /// <summary>HMAC 署名検証結果</summary>
        public bool HmacValid { get; set; }

        /// <summary>ロード済みバンドル（LoadError が null の場合のみ有効）</summary>
        public ConfigBundle Bundle { get; set; }

        // --- 設定差分 ---

        /// <summary>設定値（バンドル内）</summary>
        public StandaloneSettingDefine Settings { get; set; }

        /// <summary>現在の設定値</summary>
        public StandaloneSettingDefine CurrentSettings { get; set; }

        /// <summary>RpId が変わるかどうか</summary>
        public bool RpIdChanged { get; set; }

        /// <summary>管理者 credential デバイス数（0 = 新規 or 未登録）</summary>
        public int AdminCredentialDeviceCount { get; set; }

        /// <summary>既存管理者 credential が上書きされるかどうか</summary>
        public bool AdminCredentialOverwrite { get; set; }

        /// <summary>マスター credential デバイス数（0 = 未登録）</summary>
        public int MasterCredentialDeviceCount { get; set; }

        /// <summary>既存のマスター credential が上書きされるかどうか</summary>
        public bool MasterCredentialOverwrite { get; set; }

        /// <summary>現在登録済みの（ユーザー） credential 数</summary>
        public int ExistingUserCredentialCount { get; set; }

        /// <summary>現在、管理者 credential が登録されているかどうか</summary>
        public bool HasExistingAdminCredential { get; set; }

        /// <summary>現在、マスター credential が登録されているかどうか</summary>
        public bool HasExistingMasterCredential { get; set; }

        /// <summary>復元に問題がなければ true</summary>
        public bool CanApply
        {
            // LoadPreview sets HmacValid to true only after the file has been read and the format
            // version, payload and HMAC presence checks have passed. On a failed HMAC it also sets
            // LoadError, so this property is false for every failure path. It does not check
            // Bundle itself. Apply repeats its own null and HmacValid checks and refuses a preview
            // that fails them, even if a caller never consults this property.
            get { return string.IsNullOrEmpty(LoadError) && HmacValid; }
        }

        /// <summary>ユーザーごとのマッピング一覧</summary>
        public List<UserMappingItem> UserMappings { get; } = new List<UserMappingItem>();
    }

    /// <summary>
    /// 個別ユーザーのマッピング情報。
    /// UI チェックリストの1行に相当する。
    /// </summary>
    public class UserMappingItem
    {
        /// <summary>バンドル内のユーザー名</summary>
        public string SourceUserName { get; set; }

        /// <summary>バンドル内のユーザー SID</summary>
        public string SourceUserId { get; set; }

        /// <summary>認証対象種別 (LocalUser / AzureAD / MicrosoftAccount)</summary>
        public string AuthTargetType { get; set; }

        /// <summary>credential データ本体</summary>
        public StandaloneUserCredential Credential { get; set; }

        /// <summary>現在のマシンで解決できたユーザー名（解決失敗時 null）</summary>
        public string ResolvedUserName { get; set; }

        /// <summary>現在のマシンで解決できた SID（解決失敗時 null）</summary>
        public string ResolvedSid { get; set; }

        /// <summary>マッピング結果（New / Overwrite / Unresolved）</summary>
        public UserMappingStatus Status { get; set; }

        /// <summary>ユーザーによるスキップチェック（UI 操作後に set する）</summary>
        public bool Skip { get; set; }
    }
}
