/*
 * Builds a signed snapshot of the current standalone configuration and writes it to disk as plain
 * JSON. Build gathers the settings and every readable DPAPI-protected credential file (per-user,
 * admin and master) into a ConfigBundlePayload. It then signs that payload with
 * ConfigBundleSigning.Compute and wraps it with format, time and machine metadata. WriteToFile
 * serializes whatever bundle it is given, so a caller runs Build first and passes the result on.
 * Unreadable credential files are left out of the payload instead of failing the export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Text;
using Newtonsoft.Json;
using log4net;
using Misaria.Norterel.FidoStandalone.Common.Define;
using Misaria.Norterel.FidoStandalone.Common.Environment;
using Misaria.Norterel.FidoStandalone.Common.Security;

namespace Misaria.Norterel.FidoStandalone.Common.Export
{
    /// <summary>
    /// Config bundle（設定ファイル）のビルド・ファイル書き出しを担うストアクラス。
    /// </summary>
    public static class ConfigBundleExporter
    {
        /// <summary>
        /// 現在のサービス状態から ConfigBundle を構築する。
        /// loader 側・service 側のどちらからでも呼び出せる。
        /// </summary>
        public static ConfigBundle Build()
        {
            // The payload is assembled on its own because the HMAC below is computed over the
            // payload only, so FormatVersion, ExportedAt and ExportedFrom are outside the
            // signature.
            var payload = new ConfigBundlePayload
            {
                Settings        = StandaloneSettingDefine.Load(),
                UserCredentials = LoadUserCredentials(),
                AdminCredential = LoadAdminCredential(),
                MasterCredential = LoadMasterCredential(),
            };

            // FormatVersion must stay exactly "1.0", because the importer compares it by string
            // equality and rejects any other value.
            var bundle = new ConfigBundle
            {
                FormatVersion = "1.0",
                ExportedAt    = DateTime.UtcNow,
                ExportedFrom  = new ConfigBundleSource
                {
                    MachineName    = System.Environment.MachineName,
                    ProductVersion = GetProductVersion(),
                },
                Payload = payload,
                Hmac = new ConfigBundleHmac
                {
                    Algorithm = "HMAC-SHA256",
                    Value     = ConfigBundleSigning.Compute(payload),
                },
            };

            return bundle;
        }

        /// <summary>
        /// ConfigBundle をファイルに書き出す。
        /// DPAPIによるプロテクトや外部署名は行わず、HMAC-SHA256署名(ConfigBundleSigning)のみを付与する。
        /// NotepadやVSCodeで参照・編集可能なプレインテキストのままファイルに出力する。
        /// </summary>
        public static void WriteToFile(ConfigBundle bundle, string filePath)
        {
            // Null or empty arguments are rejected before serialization, so no partial or empty
            // file is created.
            if (bundle == null)
            {
                throw new ArgumentNullException(nameof(bundle));
            }
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentException("filePath is empty", nameof(filePath));
            }

            // Newtonsoft.Json serializes the whole bundle, including decrypted credential data, as
            // indented text, and File.WriteAllText replaces any existing file at that path.
            var json = JsonConvert.SerializeObject(bundle, Formatting.Indented);
            var enc  = new UTF8Encoding(false); // BOM なし UTF-8
            File.WriteAllText(filePath, json, enc);
        }

        /// <summary>
        /// 設定ファイルのデフォルトファイル名を返す。
        /// </summary>
        public static string GetDefaultFileName()
        {
            // The name is "fidostandalone-config-" followed by local time formatted
            // yyyyMMdd-HHmmss and then ".fidocfg.json". For example, an export at 14:05:09 ends in
            // "-140509.fidocfg.json".
            return string.Format("fidostandalone-config-{0:yyyyMMdd-HHmmss}{1}", DateTime.Now, ".fidocfg.json");
        }

        // -----------------------------------------------------------------------
        // private helpers
        // -----------------------------------------------------------------------

        private static List<ConfigBundleUserEntry> LoadUserCredentials()
        {
            // A missing credential directory yields an empty list, not null, so the payload always
            // serializes UserCredentials as an array.
            var list = new List<ConfigBundleUserEntry>();
            var dir  = StandalonePathConst.CredentialDir;
            if (!Directory.Exists(dir))
            {
                return list;
            }

            // Only files matching *.cred.enc are read. Any exception and any null deserialization
            // skip that one file, so one corrupt credential cannot abort the export.
            foreach (var file in Directory.EnumerateFiles(dir, "*.cred.enc"))
            {
                try
                {
                    var cred = ReadEncryptedCredential(file);
                    if (cred == null)
                    {
                        continue;
                    }
                    // Export時点のマシンでここにある SID から現在のマシンで名前解決できる場合があるので、可能なら名前解決を行って ConfigBundle に含めておく
                    var resolvedName = TryResolveAccountNameFromSid(cred.UserId) ?? cred.UserName;
                    // UserName は参考情報。Import時は UserId (SID) 解決を優先する
                    var credential = new StandaloneUserCredential
                    {
                        Version       = cred.Version,
                        UserId        = cred.UserId,
                        UserName      = resolvedName,
                        AuthTargetType = cred.AuthTargetType,
                        Devices       = cred.Devices,
                    };
                    // The entry repeats UserId, UserName and AuthTargetType at its top level and
                    // also holds a rebuilt credential whose UserName is the resolved name. Version
                    // and Devices are taken from the stored credential.
                    list.Add(new ConfigBundleUserEntry
                    {
                        UserId         = cred.UserId,
                        UserName       = resolvedName,
                        AuthTargetType = cred.AuthTargetType,
                        Credential     = credential,
                    });
                }
                catch (Exception)
                {
                    // 読み込みに失敗したファイルはスキップ
                }
            }

            return list;
        }

        // SID(S-1-...) から現在のマシン/ドメインのアカウント名解決する
        private static string TryResolveAccountNameFromSid(string sidString)
        {
            // Null, empty or non "S-" values return null, so the caller falls back to the stored
            // UserName.
            if (string.IsNullOrEmpty(sidString))
            {
                return null;
            }

            if (!sidString.StartsWith("S-", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            try
            {
                // SecurityIdentifier rejects malformed SID text, and Translate throws when the SID
                // cannot be mapped on this machine or domain. Both cases end in the catch and
                // return null.
                var sid     = new SecurityIdentifier(sidString);
                var account = sid.Translate(typeof(NTAccount)) as NTAccount;
                if (account == null || account.Value == null)
                {
                    return null;
                }
				// The result is the display name from AzureAdIdentityHelper.FormatListDisplayName
				// for this SID and account, not the raw NTAccount value.
				return AzureAdIdentityHelper.FormatListDisplayName(sidString, account.Value);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the fixed path admin.cred.enc. A missing or undecryptable file gives null, so the
        /// payload's AdminCredential is null and the importer's ResolveAdmin and
        /// ApplyAdminCredential do nothing for it.
        /// </summary>
        private static StandaloneUserCredential LoadAdminCredential()
        {
            var filePath = Path.Combine(StandalonePathConst.AdminCredentialDir, "admin.cred.enc");
            if (!File.Exists(filePath))
            {
                return null;
            }

            try
            {
                return ReadEncryptedCredential(filePath);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Same rule as for the admin credential, using master.cred.enc in the master directory.
        /// </summary>
        private static StandaloneUserCredential LoadMasterCredential()
        {
            var filePath = Path.Combine(StandalonePathConst.MasterCredentialDir, "master.cred.enc");
            if (!File.Exists(filePath))
            {
                return null;
            }

            try
            {
                return ReadEncryptedCredential(filePath);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the whole file under an exclusive share, decrypts it with DPAPI, decodes UTF-8 and
        /// deserializes the JSON. Exceptions are not caught here; every caller swallows them.
        /// </summary>
        private static StandaloneUserCredential ReadEncryptedCredential(string path)
        {
            byte[] enc;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                enc = new byte[stream.Length];
                stream.Read(enc, 0, enc.Length);
            }

            var dec  = DpapiUtils.Unprotect(enc);
            var json = Encoding.UTF8.GetString(dec);
            return JsonConvert.DeserializeObject<StandaloneUserCredential>(json);
        }

        private static string GetProductVersion()
        {
            try
            {
                return ProductInfoDefine.ProductVersion;
            }
            catch
            {
                return "0.0.0.0";
            }
        }
    }
}
