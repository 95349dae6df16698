/*
 * Holds feature settings stored as indented UTF-8 JSON in settings.json, and the property
 * initializers are the defaults. Load never throws: a missing file, unreadable or malformed JSON,
 * or a JSON null all give a fresh default instance. Save writes the file directly after calling
 * DataDirectorySecurity.EnsureSecured on its directory. SaveViaService first asks the service to
 * store the JSON with the admin API token, and falls back to Save only when the service cannot be
 * reached.
 */
using Newtonsoft.Json;
using Misaria.Norterel.FidoStandalone.Common.Security;
using Misaria.Norterel.FidoStandalone.Common.Wcf;
using System;
using System.IO;
using System.Text;

namespace Misaria.Norterel.FidoStandalone.Common.Define
{
    /// <summary>
    /// FIDO Standalone の機能設定（settings.json に保存）
    /// </summary>
    public class StandaloneSettingDefine
    {
        /// <summary>WebAuthn/FIDO2 の既定 RP ID</summary>
        public const string DefaultRpId = "standalone.norterel.local";

        /// <summary>バージョン識別子</summary>
        public string Version { get; set; } = "1.0";

        /// <summary>認証機器ログオンを行うか（Credential Provider の有効化）</summary>
        public bool IsCpEnabled { get; set; } = false;

        /// <summary>セキュアモードを行うか（ProhibitFallbacks）</summary>
        public bool IsSecureModeEnabled { get; set; } = false;

        /// <summary>リムーバブルロック機能を行うか（USB 抜き差しによるロック）</summary>
        public bool IsRemoveLockEnabled { get; set; } = false;

        /// <summary>アンインストール防止機能を行うか（Windowsのアンインストール一覧に表示しない）</summary>
        public bool IsUninstallProtected { get; set; }

        /// <summary>初回ログオン時に認証器の登録を強制するか</summary>
        public bool ForceFidoRegistrationOnFirstLogon { get; set; }

        /// <summary>特権アクション時に管理者認証を必須とするか</summary>
        public bool RequireAdminAuth { get; set; }

        /// <summary>マスターキー認証で毎回パスワードを要求するか</summary>
        public bool MasterKeyRequirePasswordEveryTime { get; set; }

        /// <summary>毎回パスワード認証を要求するか</summary>
        public bool RequirePasswordEveryTime { get; set; } = false;

        /// <summary>UV 非対応でも許可するか</summary>
        public bool AllowNonUvKeys { get; set; } = false;

        /// <summary>FIDO 認証を強制するか</summary>
        public bool IsFidoEnforced { get; set; } = true;

        /// <summary>RP ID（ドメインを識別するID）</summary>
        public string RpId { get; set; } = DefaultRpId;

        /// <summary>RP 名称（FIDO Standalone）</summary>
        public string RpName { get; set; } = "NorteRel FIDO Standalone";

        /// <summary>
        /// FIDO認証未登録ユーザーに対してFIDO認証ログオンを行う設定を返却する
        /// ・ForceRegisterCredential       :ログオン時にFIDO認証を促す
        /// ・AllowLogonWithoutCredential   :ログオン時にFIDO認証なしでログオン可
        /// </summary>
        public string AllowLogonWithoutCredential { get; set; } = "ForceRegisterCredential";

        /// <summary>認証キャッシュ有効日数（-1=無期限）</summary>
        public int CacheLogonDays { get; set; } = -1;

        /// <summary>
        /// 機能設定（settings.json）を読み込む
        /// </summary>
        public static StandaloneSettingDefine Load()
        {
            var path = StandalonePathConst.SettingsFile;
            if (!File.Exists(path))
            {
                return new StandaloneSettingDefine();
            }
            try
            {
                var json = File.ReadAllText(path, Encoding.UTF8);
                // Members absent from the JSON keep their initializer values, because Json.NET
                // builds the object with the default constructor before assigning what it finds.
                return JsonConvert
                           .DeserializeObject<StandaloneSettingDefine>(json)
                       ?? new StandaloneSettingDefine();
            }
            catch
            {
                return new StandaloneSettingDefine();
            }
        }

        /// <summary>
        /// 機能設定を書き込む
        /// </summary>
        public static void Save(StandaloneSettingDefine settings)
        {
            var path = StandalonePathConst.SettingsFile;
            // Exceptions from this call or from WriteAllText are not caught here and reach the
            // caller.
            DataDirectorySecurity.EnsureSecured(Path.GetDirectoryName(path));
            var json = JsonConvert.SerializeObject(settings, Formatting.Indented);
            File.WriteAllText(path, json, Encoding.UTF8);
        }

        /// <summary>
        /// 設定ファイルをサービス経由で保存する。
        /// サービスが未起動／未導入なら直接書込む。
        /// サービス側が保存を拒否した場合は例外にして保存失敗を呼び出し元へ通知する。
        /// </summary>
        public static void SaveViaService(StandaloneSettingDefine settings)
        {
            // Serialized once for the service call; the fallback path re-serializes the same
            // object through Save.
            var json = JsonConvert.SerializeObject(settings, Formatting.Indented);
            IStandaloneWcfService client = null;
            try
            {
                // Only endpoint-not-found and connection-refused failures fall back to a direct
                // write; any other exception from creating the client, reading the token or the
                // call propagates without writing the file.
                client = StandaloneServiceAccessHelper.CreateClient();
                // 管理者APIトークンを添えて保存を依頼する
                string token = AdminApiToken.ReadToken();
                bool saved = client.SaveSettings(json, token);
                // A false reply becomes IOException, which is neither of the two caught types, so
                // it reaches the caller after the client is closed.
                if (!saved)
                {
                    throw new IOException(
                        "サービスが設定の保存を拒否しました（呼び出し元の権限不足または書き込み失敗）。");
                }
            }
            catch (System.ServiceModel.EndpointNotFoundException)
            {
                // サービス未起動／未導入 → 直接書込む
                Save(settings);
            }
            catch (System.Net.Sockets.SocketException ex) when (ex.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused)
            {
                // Mono の NetTcp ではサービス未起動が EndpointNotFoundException でなく接続拒否で届く → 直接書込む
                Save(settings);
            }
            finally
            {
                // Runs on every path, including the fallback and the thrown IOException; the
                // client stays null if CreateClient itself threw.
                if (client != null)
                {
                    StandaloneServiceAccessHelper.CloseClient(client);
                }
            }
        }
    }
}
