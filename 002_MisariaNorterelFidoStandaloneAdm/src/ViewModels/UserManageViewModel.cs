/*
 * Lists local user accounts, the security keys registered for the selected account and the
 * machine's recovery-code status, and runs key registration, renaming and deletion plus
 * recovery-code issue and revoke. Device reads and renames go straight to a credential file store,
 * keyed by a user entity built from the account SID. Registration, deletion and recovery-code
 * calls go to a service through a client that is created and closed for each call inside Task.Run.
 * Each service-backed operation sets IsBusy and StatusMessage for the UI and, on success,
 * refreshes the user list, which in turn reloads the device list and the recovery status.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using log4net;
using PeterO.Cbor;
using Misaria.Norterel.Fido2.Network.Data;
using Misaria.Norterel.Fido2.Utils.Encoding;
using Misaria.Norterel.FidoStandalone.Administrate.Helpers;
using Misaria.Norterel.FidoStandalone.Administrate.Properties;
using Misaria.Norterel.FidoStandalone.Common.Define;
using Misaria.Norterel.FidoStandalone.Common.Environment;
using Misaria.Norterel.FidoStandalone.Common.Store;
using Misaria.Norterel.FidoStandalone.Common.Security;
using Misaria.Norterel.FidoStandalone.Common.Wcf;
using Misaria.Norterel.FidoStandalone.Common.Logging;
using Misaria.Norterel.WinWebAuthnApi;

namespace Misaria.Norterel.FidoStandalone.Administrate.ViewModels
{
    /// <summary>
    /// WPF view model whose collections and flags are bound by the admin window; the public async
    /// methods return to the caller's context after each await, so collections and StatusMessage
    /// are changed there rather than on pool threads.
    /// </summary>
    public class UserManageViewModel : ViewModelBase
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(UserManageViewModel));

        // ---- ユーザー一覧 ----

        public ObservableCollection<UserItem> Users { get; } = new ObservableCollection<UserItem>();
        private UserItem _selectedUser;
        /// <summary>
        /// The setter calls LoadDevices even when SetProperty sees no change, so assigning the same
        /// user still rebuilds DeviceItems, and assigning null empties it.
        /// </summary>
        public UserItem SelectedUser
        {
            get => _selectedUser;
            set
            {
                SetProperty(ref _selectedUser, value);
                LoadDevices();
            }
        }

        // ---- デバイス一覧 ----

        public ObservableCollection<DeviceItem> DeviceItems { get; } = new ObservableCollection<DeviceItem>();

        // ---- UI状態 ----

        private bool _isBusy;
        /// <summary>
        /// IsNotBusy is computed from the same field, so its change notification is raised here by
        /// hand; without it, controls bound to IsNotBusy would never re-enable.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set { SetProperty(ref _isBusy, value); OnPropertyChanged(nameof(IsNotBusy)); }
        }
        /// <summary>
        /// Derived value with no backing field; it changes only through the IsBusy setter.
        /// </summary>
        public bool IsNotBusy => !_isBusy;

        private string _statusMessage;
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        // ---- Credentialストア ----

        private readonly CredentialFileStore _credentialStore
            = new CredentialFileStore(StandalonePathConst.CredentialDir);

        // ---- ユーザー一覧読み込み ----

        public async Task LoadUsersAsync()
        {
            // IsBusy is cleared in finally, but an exception from RefreshUsersAsync still reaches
            // the caller and leaves the loading message in StatusMessage.
            IsBusy = true;
            StatusMessage = AdminStrings.UserMsgLoading;
            try
            {
                await RefreshUsersAsync();
                StatusMessage = string.Empty;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Shared by the initial load and by registration and deletion; it does not touch IsBusy or
        /// StatusMessage, so callers keep their own messages.
        /// </summary>
        private async Task RefreshUsersAsync()
        {
            logger.Info("LoadUsers starting");
            // The SID is taken before the list is rebuilt, because Clear and the new UserItem
            // instances remove the old selected object; reselection is by SID only.
            var prev = SelectedUser?.Sid;
            // Account enumeration runs on the thread pool, and the collection is filled only after
            // the await returns, so Users stays populated while the enumeration is running.
            var users = await Task.Run(() =>
                LocalUserEnumerator.GetUsersWithProfile(StandalonePathConst.CredentialDir));

            Users.Clear();
            foreach (var u in users)
            {
                Users.Add(new UserItem
                {
                    Sid                 = u.Sid,
                    UserName            = BuildDisplayName(u),
                    HasFidoCredential   = u.HasFidoCredential,
                    IsOrphaned          = u.IsOrphaned,
                    IsNameUnresolved    = u.IsNameUnresolved,
                });
            }
            logger.Info($"LoadUsers completed: {Users.Count} items");

            // If the previously selected SID is gone, FirstOrDefault yields null and the device
            // list is cleared; otherwise the same account is reselected and its devices are
            // reloaded through the setter.
            SelectedUser = Users.FirstOrDefault(u => u.Sid == prev);
            // This synchronous service call runs on the calling context each time the user list is
            // refreshed.
            LoadMachineRecoveryStatus();
        }

        // 一覧に表示する名前を組み立てる。
        // 削除済みアカウント／解決不能SID／通常ユーザー名の3状態を区別する。
        private static string BuildDisplayName(LocalUserInfo u)
        {
            // Checks run in a fixed order: a deleted account always shows its SID in the
            // deleted-account format, even when a user name is known, and only then is the
            // unresolved-name case considered.
            if (u.IsAccountDeleted)
            {
                return string.Format(AdminStrings.UserDeletedAccount, u.Sid);
            }
            if (u.IsNameUnresolved)
            {
                // When the name is null, the SID takes its place inside the unresolved-name
                // format, so the row never shows an empty name.
                return string.Format(AdminStrings.UserNameUnresolved, u.UserName ?? u.Sid);
            }
            return u.UserName ?? u.Sid;
        }

        // ---- 回復コード ----

        private bool _recoveryIssued;
        /// <summary>
        /// Each of the three recovery setters raises RecoveryStatusText, because that text is
        /// computed from all of them and has no backing field.
        /// </summary>
        public bool RecoveryIssued
        {
            get => _recoveryIssued;
            set { SetProperty(ref _recoveryIssued, value); OnPropertyChanged(nameof(RecoveryStatusText)); }
        }

        private int _recoveryRemaining;
        public int RecoveryRemaining
        {
            get => _recoveryRemaining;
            set { SetProperty(ref _recoveryRemaining, value); OnPropertyChanged(nameof(RecoveryStatusText)); }
        }

        private int _recoveryTotal;
        public int RecoveryTotal
        {
            get => _recoveryTotal;
            set { SetProperty(ref _recoveryTotal, value); OnPropertyChanged(nameof(RecoveryStatusText)); }
        }

        public string RecoveryStatusText
        {
            get
            {
                // Remaining and total are shown only when codes have been issued; for example
                // Issued=true, 7 remaining of 10 formats the remaining string with 7 and 10, while
                // Issued=false ignores both counts.
                if (RecoveryIssued)
                {
                    return string.Format(AdminStrings.RecoveryStatusRemaining, RecoveryRemaining, RecoveryTotal);
                }
                return AdminStrings.RecoveryStatusNotIssued;
            }
        }

        /// <summary>
        /// A null status from the service and any exception both map to not issued with zero
        /// counts, so the UI shows the not-issued text rather than stale numbers.
        /// </summary>
        private void LoadMachineRecoveryStatus()
        {
            try
            {
                var client = StandaloneServiceAccessHelper.CreateClient();
                try
                {
                    var status = client.GetRecoveryCodeStatus();
                    RecoveryIssued    = status?.Issued ?? false;
                    RecoveryRemaining = status?.Remaining ?? 0;
                    RecoveryTotal     = status?.Total ?? 0;
                }
                finally
                {
                    // The client is closed in finally whether or not GetRecoveryCodeStatus throws;
                    // an exception then reaches the outer catch.
                    StandaloneServiceAccessHelper.CloseClient(client);
                }
            }
            catch (Exception ex)
            {
                // Only logged at Debug, and the user sees no status message for this failure.
                logger.Debug("Failed to get device recovery code state: " + ex.Message);
                RecoveryIssued    = false;
                RecoveryRemaining = 0;
                RecoveryTotal     = 0;
            }
        }

        // ---- デバイス一覧読み込み ----

        public void LoadDevices()
        {
            // Clearing comes first, so a null selection always leaves an empty device list.
            DeviceItems.Clear();
            if (SelectedUser == null)
            {
                return;
            }

            logger.Debug($"Device list load starting. SID={SelectedUser.Sid}");
            // The store lookup depends on MakeUserEntity producing the same entity from a SID on
            // every call; register, rename and delete use the same helper.
            var userEntity = MakeUserEntity(SelectedUser.Sid);
            // Devices are read synchronously from the local store, not from the service.
            var devices = _credentialStore.GetDevices(userEntity);
            foreach (var d in devices)
            {
                // RegisteredAt is converted to local time for display; the store's own value is
                // not changed.
                DeviceItems.Add(new DeviceItem
                {
                    CredentialId  = d.CredentialId,
                    DeviceName    = d.DeviceName,
                    Aaguid        = d.Aaguid,
                    SignCount      = d.SignCount,
                    RegisteredAt  = d.RegisteredAt.ToLocalTime(),
                    RegisteredBy  = d.RegisteredBy,
                });
            }
            logger.Info($"Device list load completed. SID={SelectedUser.Sid}, {DeviceItems.Count} items");
        }

        // ---- セキュリティキー登録 ----
        // 戻り値: 登録したデバイスの CredentialId（Base64URL文字列）。失敗・キャンセル時は null。

        public async Task<string> RegisterCredentialAsync(IntPtr hwnd)
        {
            // Both precondition returns happen before IsBusy is set, so they never toggle the busy
            // state; a null selection returns silently, while an orphaned account gets an
            // explanatory message.
            if (SelectedUser == null)
            {
                return null;
            }
            if (SelectedUser.IsOrphaned)
            {
                StatusMessage = AdminStrings.UserMsgCannotRegisterToOrphan;
                return null;
            }
            IsBusy = true;
            StatusMessage = AdminStrings.UserMsgConnecting;
            try
            {
                // The SID is captured once, and every later service and store step uses this copy
                // rather than reading SelectedUser again.
                var sid = SelectedUser.Sid;
                logger.Info($"RegisterCredentialAsync starting. SID={sid}");

                // 1. サービスから登録パラメータ取得
                StandaloneRegisterParamResponse resp;
                try
                {
                    logger.Debug("Calling StartRegisterForUser");
                    // Only EndpointNotFoundException is turned into the service-unavailable
                    // message; any other failure of this call falls to the outer catch and is
                    // shown as a generic error.
                    resp = await Task.Run(() =>
                    {
                        var c = StandaloneServiceAccessHelper.CreateClient();
                        try   { return c.StartRegisterForUser(sid); }
                        finally { StandaloneServiceAccessHelper.CloseClient(c); }
                    });
                    logger.Debug($"StartRegisterForUser completed. Success={resp.Success}");
                }
                catch (System.ServiceModel.EndpointNotFoundException)
                {
                    logger.Warn("StartRegisterForUser: cannot connect to the service");
                    StatusMessage = AdminStrings.MsgServiceUnavailable;
                    return null;
                }

                // A response with Success=false stops the flow before any authenticator
                // interaction, showing the service's error text.
                if (!resp.Success)
                {
                    logger.Warn($"StartRegisterForUser failure response: {resp.ErrorMessage}");
                    StatusMessage = string.Format(AdminStrings.UserMsgRegisterStartFailed, resp.ErrorMessage);
                    return null;
                }

                // The client data JSON is built once and used both for the WebAuthn call, where
                // Windows hashes it with SHA-256, and for the data sent to FinishRegister, so the
                // service receives the same bytes the authenticator signed over.
                var regParams = StandaloneRegisterParams.Deserialize(resp.RegisterParameterJson);

                var clientDataJson = regParams.BuildClientDataJson();

                // Set before the blocking WebAuthn call, so the prompt stays visible for as long
                // as the user is touching the key.
                StatusMessage = AdminStrings.UserMsgInsertTouchKey;

                // 2. WinWebAuthn でセキュリティキー登録
                WinWebAuthnCredentialAttestation wwaResult   = null;
                Exception wwaException = null;
                ForegroundWindowHelper.AllowWebAuthnDialogForeground();
                // The Windows WebAuthn call blocks until the user acts, the request is cancelled
                // or the timeout expires, so it runs on the thread pool while exceptions are only
                // recorded for handling after the await.
                await Task.Run(() =>
                {
                    try
                    {
                        // The UV requirement is rewritten inside the task just before
                        // CallWinWebAuthn reads it from the same regParams object.
                        regParams.UserVerificationRequirement = ResolveRegistrationUserVerification(regParams);
                        wwaResult = CallWinWebAuthn(hwnd, regParams, clientDataJson);
                    }
                    catch (WinWebAuthnUserCancelledException       cx) { wwaException = cx; }
                    catch (WinWebAuthnAlreadyRegisteredException   ax) { wwaException = ax; }
                    catch (WinWebAuthnCancelCalledException        cx) { wwaException = cx; }
                    catch (Exception ex)
                    {
                        logger.Warn("WinWebAuthn call failed", ex);
                        wwaException = ex;
                    }
                });

                // Exceptions are captured inside the background task and handled here on the
                // calling context, so StatusMessage and MessageBox are touched only after the
                // await returns. When wwaException is null the switch falls through to attestation
                // building.
                switch (wwaException)
                {
                    // The specific exception types are matched first; case Exception _ takes every
                    // other failure, and a null wwaException matches no case.
                    case WinWebAuthnUserCancelledException _:
                        StatusMessage = AdminStrings.CommonMsgCanceled;
                        return null;
                    // already registered for this SID
                    case WinWebAuthnAlreadyRegisteredException _:
                        StatusMessage = AdminStrings.UserMsgKeyAlreadyRegistered;
                        MessageBox.Show(
                            AdminStrings.UserDlgAlreadyRegisteredBody,
                            AdminStrings.UserDlgAlreadyRegisteredTitle,
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return null;
                    // The cancel-called exception is reported with a timeout-or-cancelled message
                    // rather than as a user cancel.
                    case WinWebAuthnCancelCalledException _:
                        StatusMessage = AdminStrings.UserMsgTimeoutOrCanceled;
                        return null;
                    // other API failure
                    case Exception _:
                        StatusMessage = string.Format(AdminStrings.UserMsgAuthenticatorError, wwaException.Message);
                        return null;
                }

                // 3. AttestationObject を再構築
                logger.Info("WinWebAuthn succeeded. Building AttestationObject");
                // At this point wwaResult is non-null, since a null wwaException means
                // CallWinWebAuthn returned normally.
                StatusMessage = AdminStrings.UserMsgCompletingRegistration;
                // Rebuilds a CBOR attestation object from the separate parts Windows returns
                // before it is sent to the service.
                var attestationData = BuildAttestationData(wwaResult, clientDataJson);

                // 4. サービスへ登録完了を送信
                logger.Debug("Calling FinishRegister");
                bool ok;
                try
                {
                    // The same per-call client pattern as StartRegisterForUser; a connection
                    // failure here is reported with its own message because the key has already
                    // been created on the authenticator.
                    ok = await Task.Run(() =>
                    {
                        var c = StandaloneServiceAccessHelper.CreateClient();
                        try   { return c.FinishRegister(sid, attestationData); }
                        finally { StandaloneServiceAccessHelper.CloseClient(c); }
                    });
                    logger.Info($"FinishRegister completed. Success={ok}");
                }
                catch (System.ServiceModel.EndpointNotFoundException)
                {
                    logger.Warn("FinishRegister: cannot connect to the service");
                    StatusMessage = AdminStrings.UserMsgFinishRegisterNoService;
                    return null;
                }

                // A false result from the service ends the flow with a failure message; the
                // credential is not looked up in the store.
                if (!ok)
                {
                    logger.Warn($"FinishRegister failed. SID={sid}");
                    StatusMessage = AdminStrings.UserMsgFinishRegisterFailed;
                    return null;
                }

                // 5. 登録したデバイスの名前を、同じユーザーの他のデバイスと重複しないよう調整する
                var newCredentialIdStr = WebSafeBase64Converter.Encode(wwaResult.CredentialId);

                // The new credential ID is matched in Base64URL form, the form the store uses for
                // device IDs.
                var userEntity = MakeUserEntity(sid);
                // The name stored by the service is read back; if the device is missing or has no
                // name, "Security Key" is used.
                var registeredName = _credentialStore.GetDevices(userEntity)
                                                      .FirstOrDefault(d => d.CredentialId == newCredentialIdStr)
                                                      ?.DeviceName ?? "Security Key";
                // The new credential is excluded from the comparison so that it does not clash
                // with its own name; for example, when another key is already named "Security
                // Key", the new one becomes "Security Key (2)".
                var uniqueName = GenerateUniqueName(sid, registeredName, newCredentialIdStr);
                // The store is written only when the name had to change.
                if (uniqueName != registeredName)
                {
                    _credentialStore.UpdateDeviceName(userEntity, newCredentialIdStr, uniqueName);
                }

                StatusMessage = string.Format(AdminStrings.UserMsgRegistered, uniqueName);
                // Writes an event-log entry with the account name, the final device name and the
                // operator's display name.
                NorteRelEventLogger.WriteCredentialRegistered(SelectedUser?.UserName, uniqueName, GetCurrentUserName());
                // The refresh reselects the same SID, so the new device appears in DeviceItems.
                await RefreshUsersAsync();
                return newCredentialIdStr;
            }
            catch (Exception ex)
            {
                // Catches failures from deserialization, attestation rebuilding and store access;
                // the finally block always clears IsBusy, including after early returns.
                logger.Error("RegisterCredentialAsync failed", ex);
                StatusMessage = string.Format(AdminStrings.CommonMsgError, ex.Message);
                return null;
            }
            finally { IsBusy = false; }
        }

        // ---- セキュリティキー名変更 ----

        public bool RenameDevice(string credentialId, string newName)
        {
            // Unlike the other mutating operations, renaming is synchronous and writes to the
            // local store directly, not through the service.
            if (SelectedUser == null)
            {
                return false;
            }
            var sid = SelectedUser.Sid;
            logger.Info($"Authenticator rename. SID={sid}, CredentialId={credentialId}, NewName={newName}");
            var userEntity = MakeUserEntity(sid);
            // The old name is read before the update so that the event log can record both names.
            var oldName = _credentialStore.GetDevices(userEntity)
                                           .FirstOrDefault(d => d.CredentialId == credentialId)?.DeviceName;
            // The device being renamed is excluded, so renaming a key to its current name keeps
            // that name instead of appending a suffix.
            var uniqueName = GenerateUniqueName(sid, newName, credentialId);
            var result = _credentialStore.UpdateDeviceName(userEntity, credentialId, uniqueName);
            if (result)
            {
                // Ordinal comparison: a store write that leaves the name unchanged writes no
                // event-log entry, but the list is still reloaded and the message shown.
                var wasRenamed = !string.Equals(oldName, uniqueName, StringComparison.Ordinal);
                if (wasRenamed)
                {
                    NorteRelEventLogger.WriteCredentialRenamed(
                        SelectedUser.UserName, oldName, uniqueName, GetCurrentUserName());
                }
                LoadDevices();
                StatusMessage = string.Format(AdminStrings.UserMsgRenamed, uniqueName);
            }
            else
            {
                StatusMessage = AdminStrings.UserMsgRenameFailed;
            }
            // Returns the store's result, so the caller can tell whether the update succeeded.
            return result;
        }

        // そのユーザーのデバイス名として、使われていない名前を返す
        private string GenerateUniqueName(string sid, string desiredName, string excludeCredentialId)
        {
            // Null device names count as empty strings, and a null excludeCredentialId keeps every
            // device in the comparison.
            var names = _credentialStore.GetDevices(MakeUserEntity(sid))
                                         .Where(d => excludeCredentialId == null || d.CredentialId != excludeCredentialId)
                                         .Select(d => d.DeviceName ?? string.Empty)
                                         .ToList();
            // List<string>.Contains uses ordinal, case-sensitive equality, so "Key" and "key" do
            // not clash.
            if (!names.Contains(desiredName))
            {
                return desiredName;
            }
            // Suffixes start at 2 and rise until one is free, which ends because the list is
            // finite; for example, with names {"Key", "Key (2)"} and desired "Key", the result is
            // "Key (3)".
            for (var i = 2; ; i++)
            {
                var candidate = $"{desiredName} ({i})";   // 半角空白スペース区切り
                if (!names.Contains(candidate))
                {
                    return candidate;
                }
            }
        }

        // ---- Credential 削除（削除は Authenticator ではなくサービスに依頼）----

        public async Task DeleteCredentialAsync(string credentialId)
        {
            // Deletion is requested from the service; the local store is not written here.
            if (SelectedUser == null)
            {
                return;
            }
            IsBusy = true;
            StatusMessage = AdminStrings.UserMsgDeleting;
            try
            {
                var sid = SelectedUser.Sid;
                // The user name and device name are captured before the call, because the refresh
                // afterward replaces the UserItem and DeviceItem objects; the device name comes
                // from the displayed list and is null if the ID is not present there.
                var targetUser = SelectedUser.UserName;
                var deviceName = DeviceItems.FirstOrDefault(d => d.CredentialId == credentialId)?.DeviceName;
                logger.Info($"DeleteCredentialAsync starting. SID={sid}, CredentialId={credentialId}");
                bool result;
                try
                {
                    result = await Task.Run(() =>
                    {
                        var c = StandaloneServiceAccessHelper.CreateClient();
                        // The admin API token is read inside the task on each call and passed
                        // along with the SID and credential ID.
                        try   { return c.DeleteCredential(sid, credentialId, AdminApiToken.ReadToken()); }
                        finally { StandaloneServiceAccessHelper.CloseClient(c); }
                    });
                    logger.Info($"DeleteCredential completed. Success={result}");
                }
                catch (System.ServiceModel.EndpointNotFoundException)
                {
                    logger.Warn("DeleteCredential: cannot connect to the service");
                    StatusMessage = AdminStrings.MsgServiceUnavailable;
                    return;
                }
                // A false result is logged as target not found, and no refresh or logon-guard
                // check follows.
                if (result)
                {
                    StatusMessage = AdminStrings.UserMsgDeleted;
                    NorteRelEventLogger.WriteCredentialRemoved(targetUser, deviceName, GetCurrentUserName());
                    // Runs after the deleted message is set, so when the guard acts, its message
                    // replaces the deleted message; the refresh that follows does not change
                    // StatusMessage.
                    DisableCpLogonIfNoCredentialRemains();
                    await RefreshUsersAsync();
                }
                else
                {
                    logger.Warn($"DeleteCredential: target not found. SID={sid}, CredentialId={credentialId}");
                    StatusMessage = AdminStrings.UserMsgDeleteFailed;
                }
            }
            catch (Exception ex)
            {
                logger.Error("DeleteCredentialAsync failed", ex);
                StatusMessage = string.Format(AdminStrings.CommonMsgError, ex.Message);
            }
            finally { IsBusy = false; }
        }

        // 機器のセキュリティキーが 1 件も無くなったら CP 強制を無効化する
        private void DisableCpLogonIfNoCredentialRemains()
        {
            // Only the Disabled and RegistryFailed results change the message; any other result
            // leaves the current status as it is.
            switch (CpLogonGuard.DisableCpIfNoCredential())
            {
                case CpLogonGuard.AutoDisableResult.Disabled:
                    StatusMessage = AdminStrings.UserMsgCpDisabledNoCredential;
                    break;
                case CpLogonGuard.AutoDisableResult.RegistryFailed:
                    StatusMessage = AdminStrings.UserMsgCpDisableRegistryFailed;
                    break;
            }
        }

        // ---- 回復コード ----

        public async Task<string[]> IssueRecoveryCodesAsync(int count)
        {
            // Returns the plaintext codes to the caller, which is the only place they are
            // available here; every failure path returns null.
            IsBusy = true;
            StatusMessage = AdminStrings.RecoveryMsgIssuing;
            try
            {
                // The issuer SID may be null when the current identity cannot be read, and it is
                // passed to the service as it is.
                var issuerSid = TryGetCurrentUserSid();
                logger.Info($"IssueRecoveryCodesAsync starting. issuerSid={issuerSid}, count={count}");

                StandaloneRecoveryCodeIssueResult resp;
                try
                {
                    resp = await Task.Run(() =>
                    {
                        var c = StandaloneServiceAccessHelper.CreateClient();
                        try   { return c.IssueRecoveryCodes(issuerSid, count, AdminApiToken.ReadToken()); }
                        finally { StandaloneServiceAccessHelper.CloseClient(c); }
                    });
                }
                catch (System.ServiceModel.EndpointNotFoundException)
                {
                    logger.Warn("IssueRecoveryCodes: cannot connect to the service");
                    StatusMessage = AdminStrings.MsgServiceUnavailable;
                    return null;
                }
                if (!resp.Success)
                {
                    logger.Warn($"IssueRecoveryCodes failure response: {resp.ErrorMessage}");
                    StatusMessage = string.Format(AdminStrings.RecoveryMsgIssueFailed, resp.ErrorMessage);
                    return null;
                }

                // PlainCodes may be null on success; the logged and displayed count then falls
                // back to 0.
                logger.Info($"IssueRecoveryCodes completed. IssuedCount={resp.PlainCodes?.Length ?? 0}, PreviousRemaining={resp.PreviousRemaining}");
                StatusMessage = string.Format(AdminStrings.RecoveryMsgIssued, resp.PlainCodes?.Length ?? 0);
                // After issuing, the recovery status is reloaded so that RecoveryStatusText
                // reflects the new counts.
                LoadMachineRecoveryStatus();
                return resp.PlainCodes;
            }
            catch (Exception ex)
            {
                logger.Error("IssueRecoveryCodesAsync failed", ex);
                StatusMessage = string.Format(AdminStrings.CommonMsgError, ex.Message);
                return null;
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Returns false both when the service has nothing to revoke and on any failure;
        /// StatusMessage tells the cases apart.
        /// </summary>
        public async Task<bool> RevokeRecoveryCodesAsync()
        {
            IsBusy = true;
            StatusMessage = AdminStrings.RecoveryMsgRevoking;
            try
            {
                var issuerSid = TryGetCurrentUserSid();
                logger.Info($"RevokeRecoveryCodesAsync starting. issuerSid={issuerSid}");

                bool ok;
                try
                {
                    ok = await Task.Run(() =>
                    {
                        var c = StandaloneServiceAccessHelper.CreateClient();
                        try   { return c.RevokeRecoveryCodes(issuerSid, AdminApiToken.ReadToken()); }
                        finally { StandaloneServiceAccessHelper.CloseClient(c); }
                    });
                }
                catch (System.ServiceModel.EndpointNotFoundException)
                {
                    logger.Warn("RevokeRecoveryCodes: cannot connect to the service");
                    // Uses the short form of the service-unavailable message, unlike the other
                    // operations.
                    StatusMessage = AdminStrings.MsgServiceUnavailableShort;
                    return false;
                }
                if (ok)
                {
                    StatusMessage = AdminStrings.RecoveryMsgRevoked;
                    // The status is reloaded only on success; when nothing was revoked, the
                    // displayed counts are left as they were.
                    LoadMachineRecoveryStatus();
                }
                else
                {
                    StatusMessage = AdminStrings.RecoveryMsgRevokeNoTarget;
                }
                return ok;
            }
            catch (Exception ex)
            {
                logger.Error("RevokeRecoveryCodesAsync failed", ex);
                StatusMessage = string.Format(AdminStrings.CommonMsgError, ex.Message);
                return false;
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Any exception from reading the current Windows identity yields null instead of reaching
        /// the caller.
        /// </summary>
        private static string TryGetCurrentUserSid()
        {
            try
            {
                return WindowsIdentity.GetCurrent()?.User?.Value;
            }
            catch
            {
                // WindowsIdentity を取れない場合は null
                return null;
            }
        }

        // 操作ログで人間が読める名前を付けるための、実行者の表示名。
        private static string GetCurrentUserName()
        {
            // The SID and account name are passed to the display-name formatter; on any exception
            // the event-log calls receive null as the operator.
            try
            {
                var identity = WindowsIdentity.GetCurrent();
                return AzureAdIdentityHelper.FormatListDisplayName(identity?.User?.Value, identity?.Name);
            }
            catch
            {
                return null;
            }
        }

        // ---- ヘルパー ----

        private static PublicKeyCredentialUserEntity MakeUserEntity(string sid)
        {
            // The SID string serves as the ID (as UTF-8 bytes), the name and the display name; for
            // example, a 12-character ASCII SID gives a 12-byte Id.
            return new PublicKeyCredentialUserEntity
            {
                Id          = Encoding.UTF8.GetBytes(sid),
                Name        = sid,
                DisplayName = sid,
            };
        }

        // "discouraged" を "preferred" へ引き上げる。
        // それ以外はそのまま返す。
        private static string ResolveRegistrationUserVerification(StandaloneRegisterParams regParams)
        {
            // The comparison ignores case, so "Discouraged" is also raised; null, empty and any
            // other value are returned unchanged, and CallWinWebAuthn later treats null or empty
            // as Required.
            var current = regParams.UserVerificationRequirement;
            if (!string.Equals(current, "discouraged", StringComparison.OrdinalIgnoreCase))
            {
                return current;
            }
            logger.Info("UV requirement: raising 'discouraged' to 'preferred' (UV negotiation delegated to Windows WebAuthn; no HID probe).");
            return "preferred";
        }

        /// <summary>
        /// Maps the service's registration parameters onto Windows WebAuthn structures and calls
        /// the make-credential API synchronously, passing hwnd as the parent window for the system
        /// dialog.
        /// </summary>
        private static WinWebAuthnCredentialAttestation CallWinWebAuthn(
            IntPtr hwnd,
            StandaloneRegisterParams regParams,
            string clientDataJson)
        {
            var clientData = new WinWebAuthnClientData
            {
                ClientDataJSON = clientDataJson,
                HashAlgId      = WinWebAuthnHashAlgorithm.Sha256,
            };

            var rpInfo = new WinWebAuthnRpEntityInfo
            {
                Id   = regParams.RpId,
                Name = regParams.RpName,
            };

            // The user ID is sent as Base64URL and decoded to the raw bytes the authenticator
            // stores.
            var userInfo = new WinWebAuthnUserEntityInfo
            {
                Id          = WebSafeBase64Converter.Decode(regParams.UserId),
                Name        = regParams.UserName,
                DisplayName = regParams.UserDisplayName,
            };

            // ES256 is the only algorithm offered, so an authenticator that does not support it
            // cannot register.
            var parameters = new[]
            {
                new WinWebAuthnCredentialParameter
                {
                    CredentialType = WinWebAuthnPublicKeyCredentialType.PublicKey,
                    Alg            = WinWebAuthnAlgorithm.ES256,  // ES256
                }
            };

            // Known credential IDs are decoded and passed as the exclude list, so a key already
            // holding one of them is refused; that refusal surfaces as the already-registered
            // exception handled by the caller. A null list stays null.
            var credList = regParams.ExcludeCredentials?
                .Select(id => new WinWebAuthnCredential
                {
                    CredentialType = WinWebAuthnPublicKeyCredentialType.PublicKey,
                    Id             = WebSafeBase64Converter.Decode(id),
                })
                .ToArray();

            // A null or empty requirement becomes Required; otherwise the string is decoded into
            // the enum.
            var uvReq = string.IsNullOrEmpty(regParams.UserVerificationRequirement)
                ? WinWebAuthnUserVerificationRequirement.Required
                : WinWebAuthnUserVerificationRequirementExt.Decode(regParams.UserVerificationRequirement);

            // Requests no attestation, a roaming (cross-platform) authenticator and no resident
            // key; the hmac-secret extension is added only when the decoded UV requirement is not
            // Discouraged.
            var options = new WinWebAuthnMakeCredentialOptions
            {
                AttestationConveyancePreference = WinWebAuthnAttestationConveyancePreference.None,
                AuthenticatorAttachment         = WinWebAuthnAuthenticatorAttachment.CrossPlatform,
                BrowserInPrivateMode            = false,
                CredentialList                  = credList,
                TimeoutMilliseconds             = (uint)regParams.Timeout,
                RequireResidentKey              = false,
                PreferResidentKey               = false,
                UserVerificationRequirement     = uvReq,
                Extensions                      = uvReq == WinWebAuthnUserVerificationRequirement.Discouraged
                    ? new WinWebAuthnExtension[0]
                    : new[]
                    {
                        new WinWebAuthnExtension
                        {
                            ExtensionIdentifier = "hmac-secret",
                            Extension           = new byte[] { 0x01, 0x00, 0x00, 0x00 },
                        }
                    },
            };

            // Any error from this call, including cancellation and exclude-list matches, is thrown
            // to the task in RegisterCredentialAsync.
            return WinWebAuthn.AuthenticatorMakeCredential(
                hwnd, rpInfo, userInfo, parameters, clientData, options);
        }

        /// <summary>
        /// Windows returns the format, authenticator data and attestation statement separately;
        /// they are decoded and re-encoded as a single CBOR attestation object, which is the form
        /// the WebAuthn attestation format defines, and are sent with the credential ID and the
        /// UTF-8 client data JSON.
        /// </summary>
        private static StandaloneAttestationData BuildAttestationData(
            WinWebAuthnCredentialAttestation result,
            string clientDataJson)
        {
            var attestationObject = new AttestationObject
            {
                Format               = result.FormatType,
                AuthenticatorData    = AuthenticatorData.Decode(result.AuthenticatorData),
                AttestationStatement = AttestationStatement.Decode(result.FormatType, CBORObject.DecodeFromBytes(result.Attestation)),
            };

            return new StandaloneAttestationData
            {
                CredentialId      = result.CredentialId,
                ClientDataJson    = Encoding.UTF8.GetBytes(clientDataJson),
                AttestationObject = attestationObject.ToCbor().EncodeToBytes(),
            };
        }
    }
}
