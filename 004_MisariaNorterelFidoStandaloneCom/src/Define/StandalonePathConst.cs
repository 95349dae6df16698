using System;
using System.IO;

namespace Misaria.Norterel.FidoStandalone.Common.Define
{
    /// <summary>
    /// FIDO Standalone のデータ保存先パス定数
    /// </summary>
    public static class StandalonePathConst
    {
        /// <summary>管理者特権アクション用のユーザーID</summary>
        public const string AdminUserId = "admin";

        /// <summary>マスターキーのユーザーID</summary>
        public const string MasterUserId = "master";

        /// <summary>マスターキーの表示名</summary>
        public const string MasterUserName = "(MasterKey)";

        /// <summary>ベースパス</summary>
        public static readonly string BaseDir =
            Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                "NorteRel",
                "FidoStandalone");

        /// <summary>ログオンユーザー用 認証情報ファイル格納ディレクトリ</summary>
        public static string CredentialDir =>
            Path.Combine(BaseDir, "credentials");

        /// <summary>管理者特権アクション用 認証情報ファイル格納ディレクトリ</summary>
        public static string AdminCredentialDir =>
            Path.Combine(BaseDir, "admin_credentials");

        /// <summary>マスターキー用 認証情報ファイル格納ディレクトリ</summary>
        public static string MasterCredentialDir =>
            Path.Combine(BaseDir, "master_credentials");

        /// <summary>機能設定ファイルパス（設定ファイル）</summary>
        public static string SettingsFile =>
            Path.Combine(BaseDir, "settings.json");

        /// <summary>ライセンスファイルパス（ライセンスファイル）</summary>
        public static string LicenseFile =>
            Path.Combine(BaseDir, "license.slcx");

        /// <summary>ライセンスバックアップファイルパス</summary>
        public static string LicenseBackupFile =>
            Path.Combine(BaseDir, "license.slcx.bak");

        /// <summary>マシンコードファイルパス</summary>
        public static string MachineCodeFile =>
            Path.Combine(BaseDir, "machine_code.txt");

        /// <summary>ログ格納ディレクトリ</summary>
        public static string LogDir =>
            Path.Combine(BaseDir, "logs");

        /// <summary>SID → アカウント名 解決キャッシュファイル</summary>
        public static string SidNameCacheFile =>
            Path.Combine(BaseDir, "sid_name_cache.json");

        /// <summary>リカバリーコードファイルパス</summary>
        public static string RecoveryCodesFile =>
            Path.Combine(BaseDir, "recovery_codes.enc");

        /// <summary>ログオン情報ファイルパス</summary>
        public static string LogonPasswordFile =>
            Path.Combine(BaseDir, "Logon.dat");

        /// <summary>管理者API用トークンファイルパス</summary>
        public static string AdminApiTokenFile =>
            Path.Combine(BaseDir, "admin_api.token");
    }
}
