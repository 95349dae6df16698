/*
 * Restores a configuration bundle in two phases. LoadPreview reads and checks the JSON (format
 * version "1.0", payload present, HMAC verified through ConfigBundleSigning.Verify). It then works
 * out, without writing anything, how each user maps to this machine and which files would be
 * overwritten. The caller may set Skip on UserMappings and then passes the same ImportPreview to
 * Apply. Apply writes the credential files re-encrypted with DPAPI, then settings with a backup,
 * then the registry. Apply depends on the preview still holding the Bundle and HmacValid that
 * LoadPreview set.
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
using Misaria.Norterel.FidoStandalone.Common.Store;
using Misaria.Norterel.Standalone.Common.Util;

namespace Misaria.Norterel.FidoStandalone.Common.Export
{
	/// <summary>
	/// Config bundle の読み込み・プレビュー生成・復元実行を担うストアクラス。
	/// このクラス内を参照・viewするloader 側から使われる前提なので、詳細なログは出さずに最小限のログのみ残す。
	/// </summary>
	public static class ConfigBundleImporter
	{
		/// <summary>
		/// .fidocfg.json ファイルを読み込み、プレビュー情報を生成する。
		/// この時点では書き込みを行わない。
		/// </summary>
		public static ImportPreview LoadPreview(string filePath)
		{
			// A preview is returned on every path. Failures are reported through LoadError,
			// LoadErrorKind and LoadErrorDetail rather than exceptions, and any LoadError makes
			// CanApply false.
			var preview = new ImportPreview
			{
				SourceFilePath = filePath,
			};

			// JSON ファイルを読み込む（このフェーズでは外部暗号の復号は行わない）
			ConfigBundle bundle;
			// A missing file, an access error and malformed JSON all land in this catch as
			// FileReadFailed.
			try
			{
				var json = File.ReadAllText(filePath, Encoding.UTF8);
				bundle   = JsonConvert.DeserializeObject<ConfigBundle>(json);
			}
			catch (Exception ex)
			{
				preview.LoadError     = "ファイル読み込みに失敗しました: " + ex.Message;
				preview.LoadErrorKind = ImportLoadErrorKind.FileReadFailed;
				preview.LoadErrorDetail = ex.Message;
				return preview;
			}

			// DeserializeObject returns null when the text holds no object, for example JSON null,
			// which is reported separately from a read failure.
			if (bundle == null)
			{
				preview.LoadError     = "ファイル内容が空または不正です。";
				preview.LoadErrorKind = ImportLoadErrorKind.EmptyOrInvalid;
				return preview;
			}

			// Ordinal string comparison, so only exactly "1.0" passes; "1.00" or a missing version
			// are rejected.
			if (bundle.FormatVersion != "1.0")
			{
				preview.LoadError     = "対応していないバージョンです (formatVersion=" + bundle.FormatVersion + ")。";
				preview.LoadErrorKind = ImportLoadErrorKind.UnsupportedVersion;
				preview.LoadErrorDetail = bundle.FormatVersion;
				return preview;
			}

			if (bundle.Payload == null)
			{
				preview.LoadError     = "payload が存在しません。";
				preview.LoadErrorKind = ImportLoadErrorKind.PayloadMissing;
				return preview;
			}

			// A bundle without a signature is rejected before verification, so unsigned files
			// never reach HmacValid = true.
			if (bundle.Hmac == null || string.IsNullOrEmpty(bundle.Hmac.Value))
			{
				preview.LoadError     = "HMAC 署名が存在しません。";
				preview.LoadErrorKind = ImportLoadErrorKind.HmacMissing;
				return preview;
			}

			// Verification runs before any payload content is used. On failure, Bundle stays null,
			// which Apply also checks.
			preview.HmacValid = ConfigBundleSigning.Verify(bundle.Payload, bundle.Hmac.Value);
			if (!preview.HmacValid)
			{
				preview.LoadError     = "ファイルが破損または改ざんされている可能性があります（HMAC検証失敗）。";
				preview.LoadErrorKind = ImportLoadErrorKind.HmacInvalid;
				return preview;
			}

			// Bundle is assigned only after every check has passed, so a non-null Bundle implies a
			// verified payload.
			preview.Bundle = bundle;

			// --- 設定差分 ---
			preview.Settings        = bundle.Payload.Settings;
			// The RpId comparison is case-sensitive. When the bundle has no settings, RpIdChanged
			// stays false.
			preview.CurrentSettings = StandaloneSettingDefine.Load();
			preview.RpIdChanged     = bundle.Payload.Settings != null
			                          && !string.Equals(preview.CurrentSettings.RpId,
			                                            bundle.Payload.Settings.RpId,
			                                            StringComparison.Ordinal);

			// --- credential 情報 ---
			preview.ExistingUserCredentialCount = CountExistingUserCredentials();
			// These counts describe the machine before the restore, for display next to what the
			// bundle brings.
			preview.HasExistingAdminCredential  = HasAnyAdminDeviceOnDisk();
			preview.HasExistingMasterCredential = HasAnyMasterDeviceOnDisk();

			// --- ユーザーマッピング ---
			ResolveUsers(bundle, preview);

			// --- 管理者 credential ---
			ResolveAdmin(bundle, preview);

			// --- マスター credential ---
			ResolveMaster(bundle, preview);

			return preview;
		}

		// 現在登録済みのユーザー credential ファイル数を返す
		private static int CountExistingUserCredentials()
		{
			// Counts file names matching *.cred.enc only; the files are not opened or validated.
			var dir = StandalonePathConst.CredentialDir;
			if (!Directory.Exists(dir))
			{
				return 0;
			}

			var count = 0;
			foreach (var file in Directory.EnumerateFiles(dir, "*.cred.enc"))
			{
				count++;
			}
			return count;
		}

		/// <summary>
		/// プレビューの内容に基づいて復元を実行する。
		/// 呼び出し前に HmacValid を確認すること。
		/// </summary>
		public static ImportResult Apply(ImportPreview preview)
		{
			var result = new ImportResult();

			// Apply checks these conditions again instead of trusting the caller, so a preview
			// with a load error or a failed HMAC writes nothing.
			if (preview == null || preview.Bundle == null || !preview.HmacValid)
			{
				result.Success        = false;
				result.ErrorMessage   = "プレビューが無効または HMAC 検証失敗状態です。適用できません。";
				return result;
			}

			// Credentials are written before settings because ApplySettings reads admin.cred.enc
			// through HasAnyAdminDeviceOnDisk. A bundle carrying an admin key can therefore keep
			// RequireAdminAuth, which it would lose if settings were applied first.
			try
			{
				// 1. ユーザー credential 復元
				ApplyUserCredentials(preview, result);

				// 2. 管理者 credential 復元
				ApplyAdminCredential(preview, result);

				// 3. マスター credential 復元
				ApplyMasterCredential(preview, result);

				// 4. 設定復元（FIDO/CPガード検証を含む）
				ApplySettings(preview, result);

				// Success is true even when some users were skipped or the registry update failed;
				// those outcomes appear in SkippedUsers and CpRegistryUpdateFailed.
				result.Success = true;
			}
			catch (Exception ex)
			{
				// An exception partway through leaves files already written in place; only the
				// message is reported.
				result.Success      = false;
				result.ErrorMessage = ex.Message;
			}

			return result;
		}

		// -----------------------------------------------------------------------
		// private: preview helpers
		// -----------------------------------------------------------------------

		private static void ResolveUsers(ConfigBundle bundle, ImportPreview preview)
		{
			// A bundle without a user list produces no mappings, and ApplyUserCredentials then
			// writes nothing.
			if (bundle.Payload.UserCredentials == null)
			{
				return;
			}

			// Used by RebaseLocalAccountName to swap the exporting machine's prefix for this
			// machine's.
			var currentMachine = System.Environment.MachineName;
			foreach (var entry in bundle.Payload.UserCredentials)
			{
				var item = new UserMappingItem
				{
					SourceUserName  = entry.UserName,
					SourceUserId    = entry.UserId,
					AuthTargetType  = entry.AuthTargetType,
					Credential      = entry.Credential,
				};

				// パターン1: 格納SIDが現行マシン/ドメインで解決できるなら、それ採用
				var resolvedName = TryResolveAccountNameFromSid(entry.UserId);
				// When the stored SID resolves here, it is kept unchanged and the resolved display
				// name is used.
				if (resolvedName != null)
				{
					item.ResolvedSid      = entry.UserId;
					item.ResolvedUserName = resolvedName;
				}
				else
				{
					// パターン2/3: SIDから名前解決できなかった場合は、
					// SourceUserName のエクスポート元マシン名プレフィックスを
					// 現行マシン名に書き換えてから SID へ解決しなおす。
					// これにより、エクスポート元マシン名のプレフィックスが付いたまま検索に失敗し
					// Unresolved と誤表示される不具合を回避する。
					var rebasedName   = RebaseLocalAccountName(entry.UserName, bundle.ExportedFrom?.MachineName, currentMachine);
					// ResolvedUserName is set to the rebased name even if the SID lookup below
					// fails, but the status then becomes Unresolved.
					item.ResolvedUserName = rebasedName;
					item.ResolvedSid      = TryResolveSid(rebasedName);
				}

				// ResolvedSid が特定できない場合は Unresolved
				if (item.ResolvedSid == null)
				{
					// Unresolved entries are always skipped by ApplyUserCredentials, whatever Skip
					// says.
					item.Status = UserMappingStatus.Unresolved;
				}
				else
				{
					// 現在のマシンにすでに credential が存在するか確認しているだけ(Logを出さない)
					var existingPath = Path.Combine(StandalonePathConst.CredentialDir, item.ResolvedSid + ".cred.enc");
					// Credential files are named by SID, so an existing SID.cred.enc means Apply
					// would overwrite it.
					item.Status = File.Exists(existingPath) ? UserMappingStatus.Overwrite : UserMappingStatus.New;
				}

				preview.UserMappings.Add(item);
			}
		}

		private static void ResolveAdmin(ConfigBundle bundle, ImportPreview preview)
		{
			if (bundle.Payload.AdminCredential == null)
			{
				return;
			}
			// A null Devices list counts as 0 devices.
			preview.AdminCredentialDeviceCount =
				bundle.Payload.AdminCredential.Devices?.Count ?? 0;
			var existingPath = Path.Combine(StandalonePathConst.AdminCredentialDir, "admin.cred.enc");
			// Overwrite reflects only whether the file exists, not whether it holds any devices.
			preview.AdminCredentialOverwrite = File.Exists(existingPath);
		}

		private static void ResolveMaster(ConfigBundle bundle, ImportPreview preview)
		{
			if (bundle.Payload.MasterCredential == null)
			{
				return;
			}
			preview.MasterCredentialDeviceCount =
				bundle.Payload.MasterCredential.Devices?.Count ?? 0;
			var existingPath = Path.Combine(StandalonePathConst.MasterCredentialDir, "master.cred.enc");
			preview.MasterCredentialOverwrite = File.Exists(existingPath);
		}

		// パターン2/3 用: SourceUserName のエクスポート元マシン名プレフィックス（machine\\user）を、
		// 現行マシン名プレフィックス付きの形に書き換える。
		// 例: "SOURCE_HOST\\user"      → "THIS_HOST\\user"
		//     ".\\user"                → ".\\user"（書き換えない）
		private static string RebaseLocalAccountName(string sourceUserName, string sourceMachineName, string thisMachineName)
		{
			if (string.IsNullOrEmpty(sourceUserName))
			{
				return sourceUserName;
			}

			// マシン名が不明な場合は書き換えない
			if (string.IsNullOrEmpty(sourceMachineName) || string.IsNullOrEmpty(thisMachineName))
			{
				return sourceUserName;
			}

			var sourcePrefix = sourceMachineName + "\\";
			if (sourceUserName.StartsWith(sourcePrefix, StringComparison.OrdinalIgnoreCase))
			{
				return thisMachineName + "\\" + sourceUserName.Substring(sourcePrefix.Length);
			}

			return sourceUserName;
		}

		// アカウント名から SID 文字列を取得する。解決できない場合は null。
		// DOMAIN\\user 形式・UPN（user@domain）など、NTAccount.Translate で解決できる形式を受け付ける。
		// "MicrosoftAccount\\" で始まる名前はインターネット名からローカル SID を取得する。
		// loader側ではエラー扱いとして吸収し、log出力はしない
		private static string TryResolveSid(string accountName)
		{
			if (string.IsNullOrEmpty(accountName))
			{
				return null;
			}

			// Names with this prefix go to StoredIdentitiesUtils.GetLocalSidByInternetName using
			// the part after the prefix, instead of NTAccount translation.
			if (accountName.StartsWith("MicrosoftAccount\\", StringComparison.OrdinalIgnoreCase))
			{
				return StoredIdentitiesUtils.GetLocalSidByInternetName(accountName.Substring("MicrosoftAccount\\".Length));
			}
			
			try
			{
				// Translate throws for names that cannot be mapped, and the catch turns that into
				// null, which makes the mapping Unresolved.
				var ntAccount = new NTAccount(accountName);
				var sid       = ntAccount.Translate(typeof(SecurityIdentifier)) as SecurityIdentifier;
				return sid?.Value;
			}
			catch
			{
				return null;
			}
		}

		// SID(S-1-...) から現在のマシン/ドメインのアカウント名解決する。解決できない場合は null。
		// (Export時点では解決済みだが念の為の対応)
		private static string TryResolveAccountNameFromSid(string sidString)
		{
			// Same rules as in the exporter: non-SID text or an unmappable SID gives null, which
			// sends ResolveUsers to the name-based fallback.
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
				var sid     = new SecurityIdentifier(sidString);
				var account = sid.Translate(typeof(NTAccount)) as NTAccount;
				if (account == null || account.Value == null)
				{
					return null;
				}
				return AzureAdIdentityHelper.FormatListDisplayName(sidString, account.Value);
			}
			catch
			{
				return null;
			}
		}

		// -----------------------------------------------------------------------
		// private: apply helpers
		// -----------------------------------------------------------------------

		// 設定反映（FIDO/CPガード検証とレジストリ反映を含む）
		// Settingファイルの復元値に対して、FIDOキー未登録での強制ロック起動を防ぐ制約を適用する
		private static void ApplySettings(ImportPreview preview, ImportResult result)
		{
			// Without bundle settings, no backup is taken, nothing is saved and SettingsApplied
			// stays false.
			if (preview.Settings == null)
			{
				return;
			}

			var settings = preview.Settings;
			// The guards change a clone rather than preview.Settings, so the preview shown to the
			// user keeps the bundle's values. The flag ensures at most one clone.
			var cloned   = false;

			// FIDOキー未登録環境で FIDO強制 / セキュアモード / CP を有効化すると
			// ログオン不能に陥るため、復元後の状態に対して強制補正する。
			if (!CpLogonGuard.HasAnyLoginCredential())
			{
				// Example: the bundle has IsFidoEnforced true and IsCpEnabled false, and no login
				// credential exists here. The settings are cloned, all three flags are set false,
				// and FidoSettingsForcedOff is reported.
				if (settings.IsFidoEnforced || settings.IsSecureModeEnabled || settings.IsCpEnabled)
				{
					settings = CloneSettings(settings);
					cloned   = true;
					settings.IsFidoEnforced     = false;
					settings.IsSecureModeEnabled = false;
					settings.IsCpEnabled         = false;
					result.FidoSettingsForcedOff = true;
				}
			}

			// 管理者キーが登録されていなければ「アドミン認証が必要」を強制的に OFF にする
			if (!ConfigBundleImporter.HasAnyAdminDeviceOnDisk() && settings.RequireAdminAuth)
			{
				// Reuses the clone made by the FIDO guard when there is one.
				if (!cloned)
				{
					settings = CloneSettings(settings);
					cloned   = true;
				}
				settings.RequireAdminAuth = false;
				result.AdminAuthSettingForcedOff = true;
			}

			// 設定ファイルのバックアップ(*.bak)を保存しておく
			var settingsPath = StandalonePathConst.SettingsFile;
			if (File.Exists(settingsPath))
			{
				// The backup name has a local-time suffix to the second. File.Copy with overwrite
				// false throws if that name already exists, which ends Apply before the save.
				var bakPath = settingsPath + ".bak." + DateTime.Now.ToString("yyyyMMdd-HHmmss");
				File.Copy(settingsPath, bakPath, false);
				result.SettingsBackupPath = bakPath;
			}

			// 設定ファイルを上書き保存する
			StandaloneSettingDefine.SaveViaService(settings);
			// Set only after SaveViaService returns, so a throwing save leaves it false.
			result.SettingsApplied = true;

			// レジストリへ反映する
			try
			{
				// Registry errors are caught here and do not fail Apply, because the settings file
				// is already saved.
				CpRegistryManager.Apply(settings.IsCpEnabled, settings.IsSecureModeEnabled);
				CpRegistryManager.SetUninstallProtected(settings.IsUninstallProtected);
				logger.Info($"Applied imported settings to the registry. IsCpEnabled={settings.IsCpEnabled}, IsSecureModeEnabled={settings.IsSecureModeEnabled}, IsUninstallProtected={settings.IsUninstallProtected}");
			}
			catch (Exception ex)
			{
				// 権限不足等で失敗しても、ファイルは保存済みなのでサービス再起動で再同期される
				result.CpRegistryUpdateFailed = true;
				logger.Error("Failed to apply imported settings to the registry (administrator privileges required). It will be resynchronized at the next service startup.", ex);
			}
		}

		// admin.cred.enc が存在し、かつ Devices.Count > 0 であるかを返す
		// (restore前のカウント数兼フラグ取得として使う)
		// loader側ではエラー扱いとして吸収し、log出力はしない
		private static bool HasAnyAdminDeviceOnDisk()
		{
			// Any read, decrypt or parse failure returns false, so the guard in ApplySettings then
			// turns RequireAdminAuth off.
			var adminPath = Path.Combine(StandalonePathConst.AdminCredentialDir, "admin.cred.enc");
			if (!File.Exists(adminPath))
			{
				return false;
			}
			try
			{
				byte[] enc;
				using (var stream = new FileStream(adminPath, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					enc = new byte[stream.Length];
					stream.Read(enc, 0, enc.Length);
				}
				var plain = DpapiUtils.Unprotect(enc);
				var cred  = JsonConvert.DeserializeObject<StandaloneUserCredential>(Encoding.UTF8.GetString(plain));
				// A credential with an empty or null device list counts as having no admin key.
				return cred?.Devices != null && cred.Devices.Count > 0;
			}
			catch
			{
				return false;
			}
		}

		// Master用ディレクトリに登録済み Master キーが 1 台以上存在するかを返す
		private static bool HasAnyMasterDeviceOnDisk()
		{
			try
			{
				// If constructing the store or reading its count throws, false is returned.
				var store = new MasterCredentialStore(StandalonePathConst.MasterCredentialDir);
				return store.Count > 0;
			}
			catch
			{
				return false;
			}
		}

		private static StandaloneSettingDefine CloneSettings(StandaloneSettingDefine source)
		{
			// Only the properties listed here survive a guard-triggered clone. A new
			// StandaloneSettingDefine property must be added here, or it resets to its default
			// whenever a guard fires.
			return new StandaloneSettingDefine
			{
				Version                  = source.Version,
				RpId                     = source.RpId,
				RpName                   = source.RpName,
				IsFidoEnforced           = source.IsFidoEnforced,
				IsCpEnabled              = source.IsCpEnabled,
				IsSecureModeEnabled      = source.IsSecureModeEnabled,
				IsRemoveLockEnabled      = source.IsRemoveLockEnabled,
				IsUninstallProtected     = source.IsUninstallProtected,
				ForceFidoRegistrationOnFirstLogon = source.ForceFidoRegistrationOnFirstLogon,
				AllowLogonWithoutCredential = source.AllowLogonWithoutCredential,
				CacheLogonDays           = source.CacheLogonDays,
				RequireAdminAuth         = source.RequireAdminAuth,
				MasterKeyRequirePasswordEveryTime = source.MasterKeyRequirePasswordEveryTime,
				RequirePasswordEveryTime  = source.RequirePasswordEveryTime,
				AllowNonUvKeys           = source.AllowNonUvKeys,
			};
		}

		private static void ApplyUserCredentials(ImportPreview preview, ImportResult result)
		{
			// Creates the directory if needed so the writes below do not fail on a fresh machine.
			Directory.CreateDirectory(StandalonePathConst.CredentialDir);

			foreach (var item in preview.UserMappings)
			{
				// Skipped users are recorded by their source name, because they may have no
				// resolved name.
				if (item.Status == UserMappingStatus.Unresolved || item.Skip)
				{
					result.SkippedUsers.Add(item.SourceUserName);
					continue;
				}

				try
				{
					// UserId と UserName を解決済み SID/名前で補完してから書き込む
					var cloned = CloneCredentialWithUserId(item.Credential, item.ResolvedSid, item.ResolvedUserName);
					// The file is keyed by the resolved SID and FileMode.Create replaces an
					// existing one, which matches the Overwrite status from the preview.
					var path   = Path.Combine(StandalonePathConst.CredentialDir, item.ResolvedSid + ".cred.enc");
					WriteEncryptedCredential(path, cloned);
					result.ImportedUsers.Add(item.ResolvedUserName);
				}
				catch (Exception e)
				{
					// A failure for one user is recorded with its message and the loop continues
					// with the next.
					result.SkippedUsers.Add(item.SourceUserName + " (" + e.Message + ")");
				}
			}
		}

		// 管理者 credential 復元
		private static void ApplyAdminCredential(ImportPreview preview, ImportResult result)
		{
			if (preview.Bundle?.Payload?.AdminCredential == null)
			{
				return;
			}

			Directory.CreateDirectory(StandalonePathConst.AdminCredentialDir);
			var path  = Path.Combine(StandalonePathConst.AdminCredentialDir, "admin.cred.enc");
			// The admin file always gets the fixed UserId "admin" and UserName "Administrator",
			// whatever the bundle held.
			var cloned = CloneCredentialWithUserId(
				preview.Bundle.Payload.AdminCredential, "admin", "Administrator");
			WriteEncryptedCredential(path, cloned);

			result.AdminCredentialApplied = true;
			result.AdminDeviceCount       = preview.AdminCredentialDeviceCount;
		}

		// マスター認証
		private static void ApplyMasterCredential(ImportPreview preview, ImportResult result)
		{
			if (preview.Bundle?.Payload?.MasterCredential == null)
			{
				return;
			}

			Directory.CreateDirectory(StandalonePathConst.MasterCredentialDir);
			var path  = Path.Combine(StandalonePathConst.MasterCredentialDir, "master.cred.enc");
			// The master file likewise gets the fixed identifiers "master" and "(MasterKey)".
			var cloned = CloneCredentialWithUserId(
				preview.Bundle.Payload.MasterCredential, "master", "(MasterKey)");
			WriteEncryptedCredential(path, cloned);

			result.MasterCredentialApplied = true;
			result.MasterDeviceCount       = preview.MasterCredentialDeviceCount;
		}

		private static StandaloneUserCredential CloneCredentialWithUserId(
			StandaloneUserCredential source,
			string newUserId,
			string newUserName)
		{
			// Devices is a new list holding the same device objects; a null list becomes an empty
			// one.
			return new StandaloneUserCredential
			{
				Version        = source.Version,
				UserId         = newUserId,
				UserName       = newUserName,
				AuthTargetType = source.AuthTargetType,
				Devices        = source.Devices != null
					? new List<StandaloneDeviceCredential>(source.Devices)
					: new List<StandaloneDeviceCredential>(),
			};
		}

		private static void WriteEncryptedCredential(string path, StandaloneUserCredential data)
		{
			// This is the reverse of the exporter's ReadEncryptedCredential: JSON, then UTF-8
			// bytes, then DPAPI Protect. FileMode.Create truncates any existing file.
			var json  = JsonConvert.SerializeObject(data, Formatting.Indented);
			var plain = Encoding.UTF8.GetBytes(json);
			var enc   = DpapiUtils.Protect(plain);
			using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
			{
				stream.Write(enc, 0, enc.Length);
			}
		}
		
		/// <summary>
		/// Only ApplySettings logs, for the registry step.
		/// </summary>
		private static readonly ILog logger =
			LogManager.GetLogger(typeof(ConfigBundleImporter));
	}
}
