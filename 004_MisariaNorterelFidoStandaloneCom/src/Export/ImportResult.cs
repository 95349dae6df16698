using System.Collections.Generic;

namespace Misaria.Norterel.FidoStandalone.Common.Export
{
    /// <summary>
    /// Apply() の実行結果。
    /// </summary>
    public class ImportResult
    {
        /// <summary>復元が成功したかどうか</summary>
        public bool Success { get; set; }

        /// <summary>失敗時のエラーメッセージ</summary>
        public string ErrorMessage { get; set; }

        // --- 設定 ---

        /// <summary>設定ファイルを上書きした</summary>
        public bool SettingsApplied { get; set; }

        /// <summary>バックアップファイルパス（上書き前に作成した場合）</summary>
        public string SettingsBackupPath { get; set; }

        // --- 管理者 credential ---

        /// <summary>管理者 credential を復元した</summary>
        public bool AdminCredentialApplied { get; set; }

        /// <summary>管理者キーのデバイス数</summary>
        public int AdminDeviceCount { get; set; }

        // --- マスター credential ---

        /// <summary>マスター credential を復元した</summary>
        public bool MasterCredentialApplied { get; set; }

        /// <summary>マスターキーのデバイス数</summary>
        public int MasterDeviceCount { get; set; }

        // --- ガードで強制OFFになった設定 ---

        /// <summary>FIDOキー未登録のため、FIDO強制/セキュアモード/CP を強制OFFにした</summary>
        public bool FidoSettingsForcedOff { get; set; }

        /// <summary>管理者キー未登録のため、アドミン認証を強制OFFにした</summary>
        public bool AdminAuthSettingForcedOff { get; set; }

        // --- 反映失敗 ---

        /// <summary>レジストリ更新に失敗した（設定ファイルは保存済み／サービス再起動時に再同期される）</summary>
        public bool CpRegistryUpdateFailed { get; set; }

        // --- ユーザー復元サマリー ---

        /// <summary>復元したユーザー名</summary>
        public List<string> ImportedUsers { get; } = new List<string>();

        /// <summary>スキップしたユーザー名</summary>
        public List<string> SkippedUsers { get; } = new List<string>();
    }
}
