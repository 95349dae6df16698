/*
 * Backs the master authenticator screen. The device list is read from a local
 * MasterCredentialStore, and every change (the password policy toggle, registration, rename,
 * delete) is sent to the service. Registration runs in a fixed order: the service supplies
 * parameters, WinWebAuthn creates a credential on a worker thread, the service receives the
 * attestation, and then the list is reloaded. IsBusy is held around registration and gates
 * CanRegister. _isLoading keeps Load from saving the setting it has just read. After each
 * successful change, RefreshDevices rebuilds Devices and raises change notifications for the
 * properties computed from its count.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using log4net;
using Misaria.Norterel.Fido2.Network.Data;
using Misaria.Norterel.Fido2.Utils.Encoding;
using Misaria.Norterel.FidoStandalone.Administrate.Helpers;
using Misaria.Norterel.FidoStandalone.Administrate.Properties;
using Misaria.Norterel.FidoStandalone.Common.Define;
using Misaria.Norterel.FidoStandalone.Common.Security;
using Misaria.Norterel.FidoStandalone.Common.Store;
using Misaria.Norterel.FidoStandalone.Common.Wcf;
using Misaria.Norterel.WinWebAuthnApi;

namespace Misaria.Norterel.FidoStandalone.Administrate.ViewModels
{
    /// <summary>
    /// ViewModel for the master key management screen.
    /// Handles listing, registering, renaming, and deleting authenticators in MasterCredentials.
    /// </summary>
    public class MasterKeyViewModel : ViewModelBase
    {
        /// <summary>
        /// One logger is shared by every instance. Its entries carry credential IDs, device names
        /// and error kinds, which helps match screen messages to service results.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(typeof(MasterKeyViewModel));

        /// <summary>
        /// The IsNotBusy and CanRegister getters read this field directly rather than IsBusy, so
        /// they change exactly when the IsBusy setter writes it.
        /// </summary>
        private bool _isBusy;
        private string _statusMessage;
        /// <summary>
        /// True only while Load copies the stored setting into RequirePasswordEveryTime. The
        /// constructor's handler checks it so that loading does not write the same value straight
        /// back.
        /// </summary>
        private bool _isLoading;
        private bool _requirePasswordEveryTime;

        /// <summary>True while a long-running operation (WCF / WinWebAuthn) is in progress.</summary>
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                SetProperty(ref _isBusy, value);
                // IsNotBusy and CanRegister are computed and raise no notification of their own.
                // These calls make bindings re-read both whenever IsBusy is assigned.
                OnPropertyChanged(nameof(IsNotBusy));
                OnPropertyChanged(nameof(CanRegister));
            }
        }

        /// <summary>True while no operation is in progress.</summary>
        public bool IsNotBusy => !_isBusy;

        /// <summary>Status message displayed at the bottom of the screen.</summary>
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        /// <summary>
        /// Whether to require the master password on every registration.
        /// Mirrors <c>StandaloneSettingDefine.MasterKeyRequirePasswordEveryTime</c>.
        /// </summary>
        public bool RequirePasswordEveryTime
        {
            get => _requirePasswordEveryTime;
            set => SetProperty(ref _requirePasswordEveryTime, value);
        }

        /// <summary>Store of the registered master authenticators.</summary>
        private readonly MasterCredentialStore _masterStore =
            new MasterCredentialStore(StandalonePathConst.MasterCredentialDir);

        /// <summary>Registered device List.</summary>
        public ObservableCollection<MasterDeviceItem> Devices { get; } = new ObservableCollection<MasterDeviceItem>();

        /// <summary>
        /// The constructor only wires the auto-save handler. Nothing is read until Load is called.
        /// </summary>
        public MasterKeyViewModel()
        {
            // Save the setting immediately when the toggle changes.
            // Skip the PropertyChanged raised during Load() (_isLoading) to avoid a redundant WCF call.
            this.PropertyChanged += (s, e) =>
            {
                // The handler sees every property change of this object. Only
                // RequirePasswordEveryTime triggers a save, so the StatusMessage that the save
                // itself sets cannot re-enter it.
                if (!_isLoading && e.PropertyName == nameof(RequirePasswordEveryTime))
                {
                    SaveRequirePasswordEveryTime();
                }
            };
        }

        /// <summary>
        /// Save the setting through the service.
        /// </summary>
        private void SaveRequirePasswordEveryTime()
        {
            // An exception from either the load or the save is logged and shown as a status
            // message. The toggle keeps its new value, so the screen can differ from the stored
            // setting until the next Load.
            try
            {
                // Load the current setting, apply only the master password policy, and save through the service.
                var setting = StandaloneSettingDefine.Load();
                // Only this field changes; every other field of the freshly loaded setting is
                // written back as it was read.
                setting.MasterKeyRequirePasswordEveryTime = RequirePasswordEveryTime;
                StandaloneSettingDefine.SaveViaService(setting);

                // This line runs only if SaveViaService returned without throwing, so the on/off
                // message confirms a completed save.
                StatusMessage = RequirePasswordEveryTime ? AdminStrings.MasterMsgRequirePwOn : AdminStrings.MasterMsgRequirePwOff;
                logger.Info($"Master key settings saved. MasterKeyRequirePasswordEveryTime={RequirePasswordEveryTime}");
            }
            catch (Exception ex)
            {
                logger.Error("Failed to save master key settings.", ex);
                StatusMessage = AdminStrings.MasterMsgSaveSettingFailed;
            }
        }

        /// <summary>Allow new registration only while not busy and below MaxDeviceCount.</summary>
        public bool CanRegister => !_isBusy && Devices.Count < MaxDeviceCount;

        /// <summary>Maximum number of master authenticators (fixed at 3).</summary>
        public int MaxDeviceCount => MasterCredentialStore.MaxDeviceCount;

        /// <summary>Registration status display text ("0 / 3" etc.).</summary>
        public string RegistrationStatusText => string.Format(AdminStrings.MasterRegistrationStatus, Devices.Count, MaxDeviceCount);

        /// <summary>
        /// Load data when the screen opens.
        /// </summary>
        public void Load()
        {
            // Load must run in this order: the setting is read under the _isLoading guard first,
            // and the device list is rebuilt after.
            logger.Info("Master key screen load starting");
            // The flag is raised before the assignment below so that the PropertyChanged handler
            // sees it during that assignment.
            _isLoading = true;
            try
            {
                var setting = StandaloneSettingDefine.Load();
                RequirePasswordEveryTime = setting.MasterKeyRequirePasswordEveryTime;
            }
            finally
            {
                // The finally clears the flag even if reading the setting throws, so later toggles
                // still save. In that case the exception leaves Load and RefreshDevices is not
                // reached.
                _isLoading = false;
            }

            // The list comes from the local store, not from the service, so it shows whatever the
            // store holds at this moment.
            RefreshDevices();
        }

        /// <summary>Refresh the device List (sorted by RegisteredAt ascending).</summary>
        private void RefreshDevices()
        {
            // The collection is fully rebuilt each time. Every row is a new MasterDeviceItem
            // snapshot, so editing a row object never reaches the store.
            Devices.Clear();
            // Sorting is ascending by RegisteredAt. For example, devices stored at 09:00, 08:00
            // and 10:00 are listed as 08:00, 09:00, 10:00.
            foreach (var d in _masterStore.GetDevices().OrderBy(d => d.RegisteredAt))
            {
                // RegisteredAt is converted with ToLocalTime for display. A value whose Kind is
                // Unspecified is treated as UTC by that call, and a Local value is left unchanged.
                Devices.Add(new MasterDeviceItem
                {
                    CredentialId = d.CredentialId,
                    Name = d.DeviceName,
                    RegisteredAt = d.RegisteredAt.ToLocalTime(),
                    RegisteredBy = d.RegisteredBy,
                });
            }

            // Both properties depend on Devices.Count. With 3 devices and a maximum of 3,
            // CanRegister becomes false and the status text is formatted with 3 and 3.
            OnPropertyChanged(nameof(CanRegister));
            OnPropertyChanged(nameof(RegistrationStatusText));
            logger.Info($"Master key list update completed. {Devices.Count} items");
        }

        /// <summary>
        /// Register authenticator asynchronously.
        /// Flow: StartRegisterForMaster (WCF) → WinWebAuthn → FinishRegisterForMaster (WCF) → refresh list.
        /// </summary>
        public async Task<string> RegisterMasterKeyAsync(IntPtr hwnd)
        {
            // This is a local pre-check against the list as last refreshed. The service still
            // enforces the limit and can answer MaxCountExceeded, which is handled after the finish
            // step.
            if (Devices.Count >= MaxDeviceCount)
            {
                // This early exit happens before IsBusy is set, so the screen never enters the
                // busy state here.
                MessageBox.Show(
                    string.Format(AdminStrings.MasterMsgMaxCountBody, MaxDeviceCount),
                    AdminStrings.MasterMsgMaxCountTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                // A null return means nothing was registered. Only a successful finish step
                // returns a credential ID.
                return null;
            }

            // IsBusy is set before the first await so that CanRegister turns false and a second
            // registration cannot start from the bound command. The finally at the end of the
            // method clears it.
            IsBusy = true;
            StatusMessage = AdminStrings.UserMsgConnecting;

            try
            {
                // Step 1: Request register parameters from the service
                StandaloneRegisterParamResponse paramResponse;
                try
                {
                    // The service call runs on the thread pool so the UI thread stays responsive.
                    // The client is created and closed inside the same task.
                    paramResponse = await Task.Run(() =>
                    {
                        var client = StandaloneServiceAccessHelper.CreateClient();
                        try
                        {
                            // The admin token is read again on every service call here rather than
                            // being cached by the view model.
                            return client.StartRegisterForMaster(AdminApiToken.ReadToken());
                        }
                        finally
                        {
                            // CloseClient runs even if StartRegisterForMaster throws; the
                            // exception then continues to the catch blocks below.
                            StandaloneServiceAccessHelper.CloseClient(client);
                        }
                    });
                }
                catch (System.ServiceModel.EndpointNotFoundException)
                {
                    // Only EndpointNotFoundException is turned into the service-unavailable
                    // message. Any other exception from this step reaches the outer catch and is
                    // shown as a generic error.
                    logger.Warn("StartRegisterForMaster: cannot connect to the service");
                    StatusMessage = AdminStrings.MsgServiceUnavailable;
                    return null;
                }

                // A null response and Success == false end the flow the same way. The service's
                // ErrorMessage is shown when present, otherwise the invalid-response text.
                if (paramResponse == null || !paramResponse.Success)
                {
                    var errMsg = paramResponse?.ErrorMessage ?? AdminStrings.MasterMsgServiceResponseInvalid;
                    logger.Warn($"StartRegisterForMaster failed: {errMsg}");
                    StatusMessage = string.Format(AdminStrings.UserMsgRegisterStartFailed, errMsg);
                    return null;
                }

                // The same clientDataJson string goes to WinWebAuthn and, as UTF-8 bytes, to the
                // finish step. The service therefore receives exactly the client data the
                // authenticator hashed.
                var regParams = StandaloneRegisterParams.Deserialize(paramResponse.RegisterParameterJson);
                var clientDataJson = regParams.BuildClientDataJson();

                // Step 2: Call WinWebAuthn
                StatusMessage = AdminStrings.MasterMsgTouchKeyUv;
                // The worker task stores its outcome in these locals instead of throwing across
                // the await. The checks below can then map each known exception type to its own
                // message.
                WinWebAuthnCredentialAttestation wwaResult = null;
                Exception wwaException = null;

                // Allow the Windows security dialog to come to the foreground.
                ForegroundWindowHelper.AllowWebAuthnDialogForeground();

                // The platform call runs off the UI thread. hwnd is passed through so the Windows
                // dialog has the admin window as its owner.
                await Task.Run(() =>
                {
                    try
                    {
                        // On success wwaException stays null and wwaResult holds the attestation
                        // used in step 3.
                        wwaResult = CallWinWebAuthn(hwnd, regParams, clientDataJson);
                    }
                    catch (WinWebAuthnUserCancelledException uc)
                    {
                        wwaException = uc;
                    }
                    catch (WinWebAuthnAlreadyRegisteredException ar)
                    {
                        wwaException = ar;
                    }
                    catch (WinWebAuthnCancelCalledException cc)
                    {
                        wwaException = cc;
                    }
                    catch (Exception ex)
                    {
                        // Only unexpected failures are logged. The three specific exceptions above
                        // are user-facing outcomes and are reported through the status message
                        // instead.
                        logger.Warn("WinWebAuthn call failed", ex);
                        wwaException = ex;
                    }
                });

                // Each known exception type ends registration with its own message and a null
                // return; none of them reaches the service.
                if (wwaException is WinWebAuthnUserCancelledException)
                {
                    StatusMessage = AdminStrings.CommonMsgCanceled;
                    return null;
                }

                // This is raised when the authenticator holds one of the excluded credentials
                // built in CallWinWebAuthn, so a warning dialog is shown as well as the status
                // message.
                if (wwaException is WinWebAuthnAlreadyRegisteredException)
                {
                    StatusMessage = AdminStrings.UserMsgKeyAlreadyRegistered;
                    MessageBox.Show(
                        AdminStrings.MasterDlgAlreadyRegisteredBody,
                        AdminStrings.UserDlgAlreadyRegisteredTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return null;
                }

                // A cancel raised by the platform, as opposed to one the user chose, is shown with
                // the timeout-or-cancel message.
                if (wwaException is WinWebAuthnCancelCalledException)
                {
                    StatusMessage = AdminStrings.UserMsgTimeoutOrCanceled;
                    return null;
                }

                // Any other exception's message text is placed directly into the status line.
                if (wwaException != null)
                {
                    StatusMessage = string.Format(AdminStrings.UserMsgAuthenticatorError, wwaException.Message);
                    return null;
                }

                // Step 3: Send the result to the service (persist attestation)
                StatusMessage = AdminStrings.UserMsgCompletingRegistration;
                // Decoding the authenticator data or the attestation statement can throw. Such an
                // exception goes to the outer catch, after which registration reports an error and
                // returns null.
                var attestationData = BuildAttestationData(wwaResult, clientDataJson);

                // Pass the operator's Windows SID to the service.
                var operatorSid = TryGetCurrentUserSid();

                StandaloneMasterRegisterResult regResult;
                try
                {
                    // Same pattern as step 1, but the finish call sends the attestation, a null
                    // second argument and the operator SID; no admin token is read for it.
                    regResult = await Task.Run(() =>
                    {
                        var client = StandaloneServiceAccessHelper.CreateClient();
                        try
                        {
                            return client.FinishRegisterForMaster(attestationData, null, operatorSid);
                        }
                        finally
                        {
                            StandaloneServiceAccessHelper.CloseClient(client);
                        }
                    });
                }
                catch (System.ServiceModel.EndpointNotFoundException)
                {
                    // A lost connection at this point uses a different message from step 1, since
                    // the authenticator has already created the credential.
                    logger.Warn("FinishRegisterForMaster: cannot connect to the service");
                    StatusMessage = AdminStrings.MasterMsgFinishNoService;
                    return null;
                }

                // Three error kinds also get a dialog; every failure gets a status message. A null
                // result is localized as an invalid service response.
                if (regResult == null || !regResult.Success)
                {
                    var errMsg = LocalizeMasterRegisterError(regResult);
                    if (regResult?.ErrorKind == MasterRegisterErrorKind.UvNotPresent)
                    {
                        MessageBox.Show(
                            AdminStrings.MasterDlgUvNotPresentBody,
                            AdminStrings.MasterDlgUvNotPresentTitle,
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                    else if (regResult?.ErrorKind == MasterRegisterErrorKind.MaxCountExceeded)
                    {
                        MessageBox.Show(
                            string.Format(AdminStrings.MasterMsgMaxCountSimple, MaxDeviceCount),
                            AdminStrings.MasterMsgMaxCountTitle,
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                    else if (regResult?.ErrorKind == MasterRegisterErrorKind.DuplicateCredential)
                    {
                        MessageBox.Show(
                            AdminStrings.MasterDlgDuplicateBody,
                            AdminStrings.UserDlgAlreadyRegisteredTitle,
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                    // The raw error kind is logged next to the localized text, so log entries can
                    // be compared with the messages users reported.
                    logger.Warn($"FinishRegisterForMaster failed: kind={regResult?.ErrorKind}, msg={errMsg}");
                    StatusMessage = string.Format(AdminStrings.MasterMsgRegisterFailed, errMsg);
                    return null;
                }

                // Step 4: Refresh the List
                RefreshDevices();
                // The count comes from the refreshed list. For example, after registering a second
                // key the message is formatted with 2 and 3.
                StatusMessage = string.Format(AdminStrings.MasterMsgRegistered, Devices.Count, MaxDeviceCount);
                logger.Info("Master key registration completed. CredentialId=" + regResult.CredentialId);
                // The credential ID is returned exactly as the service reported it.
                return regResult.CredentialId;
            }
            catch (Exception ex)
            {
                // This catches everything not handled above, including failures to deserialize
                // parameters or to build the attestation data.
                logger.Error("RegisterMasterKeyAsync failed", ex);
                StatusMessage = string.Format(AdminStrings.CommonMsgError, ex.Message);
                return null;
            }
            finally
            {
                // The finally runs on every return inside the try, including the early null
                // returns, so the screen never stays busy.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Known error kinds map to fixed localized texts and ignore the service's message. Any
        /// other kind uses ErrorMessage. A null result switches on null, reaches the default
        /// branch, and falls back to the invalid-response text.
        /// </summary>
        private static string LocalizeMasterRegisterError(StandaloneMasterRegisterResult result)
        {
            switch (result?.ErrorKind)
            {
                case MasterRegisterErrorKind.MaxCountExceeded: return string.Format(AdminStrings.MasterMsgMaxCountSimple, MasterCredentialStore.MaxDeviceCount);
                case MasterRegisterErrorKind.DuplicateCredential: return AdminStrings.MasterDlgDuplicateBody;
                case MasterRegisterErrorKind.UvNotPresent: return AdminStrings.MasterDlgUvNotPresentBody;
                case MasterRegisterErrorKind.AttestationInvalid: return AdminStrings.MasterMsgErrAttestationInvalid;
                case MasterRegisterErrorKind.IOError: return AdminStrings.MasterMsgErrWriteFailed;
                default: return result?.ErrorMessage ?? AdminStrings.MasterMsgServiceResponseInvalid;
            }
        }

        /// <summary>Rename a device (update DeviceName only).</summary>
        public bool RenameDevice(string credentialId, string newName)
        {
            // An empty ID or name returns false without calling the service and without changing
            // StatusMessage.
            if (string.IsNullOrEmpty(credentialId) || string.IsNullOrEmpty(newName)) return false;

            // The requested name is logged; the name actually sent may carry a numeric suffix
            // added below.
            logger.Info($"Master key rename. CredentialId={credentialId}, NewName={newName}");

            // Auto-append a number if the DeviceName is already used by another device
            var uniqueName = GenerateUniqueName(newName, excludeCredentialId: credentialId);

            // Pass the operator's Windows SID to the service.
            var operatorSid = TryGetCurrentUserSid();

            bool result;
            try
            {
                // Unlike registration, this call runs synchronously on the calling thread and does
                // not set IsBusy.
                var client = StandaloneServiceAccessHelper.CreateClient();
                try
                {
                    // The de-duplicated name is sent, and the success message shows that name
                    // rather than the one the user typed.
                    result = client.UpdateMasterDeviceName(credentialId, uniqueName, operatorSid, AdminApiToken.ReadToken());
                }
                finally
                {
                    StandaloneServiceAccessHelper.CloseClient(client);
                }
            }
            catch (System.ServiceModel.EndpointNotFoundException)
            {
                logger.Warn("UpdateMasterDeviceName: cannot connect to the service");
                StatusMessage = AdminStrings.MsgServiceUnavailableShort;
                return false;
            }
            catch (Exception ex)
            {
                logger.Error("UpdateMasterDeviceName failed", ex);
                StatusMessage = string.Format(AdminStrings.MasterMsgRenameError, ex.Message);
                return false;
            }

            // When the service answers false, the list is not refreshed and a generic
            // rename-failed message is shown.
            if (result)
            {
                RefreshDevices();
                StatusMessage = string.Format(AdminStrings.MasterMsgRenamed, uniqueName);
            }
            else
            {
                StatusMessage = AdminStrings.MasterMsgRenameFailed;
            }

            return result;
        }

        /// <summary>Delete a device.</summary>
        public void DeleteDevice(string credentialId)
        {
            // An empty ID returns quietly, with no service call and no status message.
            if (string.IsNullOrEmpty(credentialId)) return;

            logger.Info($"Master key deletion. CredentialId={credentialId}");

            // Pass the operator's Windows SID to the service.
            var operatorSid = TryGetCurrentUserSid();

            bool result;
            try
            {
                var client = StandaloneServiceAccessHelper.CreateClient();
                try
                {
                    // The service result decides success; a false answer leaves the list
                    // untouched.
                    result = client.RemoveMasterDevice(credentialId, operatorSid, AdminApiToken.ReadToken());
                }
                finally
                {
                    StandaloneServiceAccessHelper.CloseClient(client);
                }
            }
            catch (System.ServiceModel.EndpointNotFoundException)
            {
                logger.Warn("RemoveMasterDevice: cannot connect to the service");
                StatusMessage = AdminStrings.MsgServiceUnavailableShort;
                return;
            }
            catch (Exception ex)
            {
                logger.Error("RemoveMasterDevice failed", ex);
                StatusMessage = string.Format(AdminStrings.MasterMsgDeleteError, ex.Message);
                return;
            }

            if (!result)
            {
                StatusMessage = AdminStrings.MasterMsgDeleteFailed;
                return;
            }

            // The list is refreshed before the message is built, so Devices.Count is the count
            // after the deletion.
            RefreshDevices();

            // If no credential remains, the credential provider may be disabled automatically.
            var msg = Devices.Count == 0
                ? AdminStrings.MasterMsgDeletedLast
                : string.Format(AdminStrings.MasterMsgDeletedCount, Devices.Count, MaxDeviceCount);
            // This check runs after every successful deletion, whatever the remaining count. Only
            // the Disabled and RegistryFailed results add text to the message. For example,
            // deleting the only device gives the last-deleted message, plus the disabled note if
            // Disabled is returned.
            switch (CpLogonGuard.DisableCpIfNoCredential())
            {
                case CpLogonGuard.AutoDisableResult.Disabled:
                    msg += AdminStrings.MasterMsgCpDisabledAppend;
                    break;
                case CpLogonGuard.AutoDisableResult.RegistryFailed:
                    msg += AdminStrings.MasterMsgCpDisableFailedAppend;
                    break;
            }
            StatusMessage = msg;
        }

        #region Private helpers

        /// <summary>
        /// Generate a unique DeviceName that does not duplicate the existing DeviceNames,
        /// appending a number on collision ("Name (2)" etc.).
        /// </summary>
        /// <param name="desiredName">Name given by the user</param>
        /// <param name="excludeCredentialId">CredentialId to exclude from the uniqueness check (the target device itself)</param>
        private string GenerateUniqueName(string desiredName, string excludeCredentialId)
        {
            // Names are read from the store, not from Devices. A null name counts as an empty
            // string, and the device being renamed is left out so it can keep its own name.
            var existingNames = _masterStore.GetDevices()
                .Where(d => excludeCredentialId == null || d.CredentialId != excludeCredentialId)
                .Select(d => d.DeviceName ?? string.Empty)
                .ToList();

            // List.Contains compares strings exactly and case-sensitively, so "Key" and "key" are
            // treated as different names.
            if (!existingNames.Contains(desiredName)) return desiredName;

            // Suffixes start at 2. For example, with "Key" and "Key (2)" taken, a request for
            // "Key" yields "Key (3)".
            for (int i = 2; ; i++)
            {
                var candidate = $"{desiredName} ({i})";
                if (!existingNames.Contains(candidate)) return candidate;
            }
        }

        /// <summary>Get the Windows SID of the current Admin process user (null on failure).</summary>
        private static string TryGetCurrentUserSid()
        {
            // Any exception, or a missing identity or user, gives null. The callers pass that null
            // on to the service.
            try { return System.Security.Principal.WindowsIdentity.GetCurrent()?.User?.Value; }
            catch { return null; }
        }

        /// <summary>Call WinWebAuthn to perform authenticator registration.</summary>
        private static WinWebAuthnCredentialAttestation CallWinWebAuthn(
            IntPtr hwnd,
            StandaloneRegisterParams regParams,
            string clientDataJson)
        {
            // The client data is hashed with SHA-256, and that hash is what the authenticator
            // signs over.
            var clientData = new WinWebAuthnClientData
            {
                ClientDataJSON = clientDataJson,
                HashAlgId = WinWebAuthnHashAlgorithm.Sha256
            };

            // The relying party ID and name come from the service's parameters as they were sent.
            var rpInfo = new WinWebAuthnRpEntityInfo
            {
                Id = regParams.RpId,
                Name = regParams.RpName
            };

            // The user ID arrives web-safe Base64 encoded and is decoded to raw bytes for the
            // platform API.
            var userInfo = new WinWebAuthnUserEntityInfo
            {
                Id = WebSafeBase64Converter.Decode(regParams.UserId),
                Name = regParams.UserName,
                DisplayName = regParams.UserDisplayName
            };

            var credParams = new[]
            {
                new WinWebAuthnCredentialParameter
                {
                    // Only ES256 public-key credentials are requested.
                    CredentialType = WinWebAuthnPublicKeyCredentialType.PublicKey,
                    Alg = WinWebAuthnAlgorithm.ES256
                }
            };

            // Pass existing credentialIds (as WinWebAuthnCredential array) in excludeCredentials.
            // If already registered, WinWebAuthn throws WinWebAuthnAlreadyRegisteredException.
            var excludeCredList = regParams.ExcludeCredentials?
                .Where(id => !string.IsNullOrEmpty(id))
                .Select(id => new WinWebAuthnCredential
                {
                    CredentialType = WinWebAuthnPublicKeyCredentialType.PublicKey,
                    Id = WebSafeBase64Converter.Decode(id)
                })
                .ToArray();

            // User verification is required here because the service rejects master registrations
            // whose authenticator data lacks the UV flag (UvNotPresent). Lowering this would still
            // let the authenticator succeed, only for the finish step to fail afterwards.
            var options = new WinWebAuthnMakeCredentialOptions
            {
                AttestationConveyancePreference = WinWebAuthnAttestationConveyancePreference.None,
                AuthenticatorAttachment = WinWebAuthnAuthenticatorAttachment.CrossPlatform,
                BrowserInPrivateMode = false,
                CredentialList = (excludeCredList != null && excludeCredList.Length > 0) ? excludeCredList : null,
                TimeoutMilliseconds = (uint)(regParams.Timeout > 0 ? regParams.Timeout : 120_000),
                RequireResidentKey = false,
                PreferResidentKey = false,
                UserVerificationRequirement = WinWebAuthnUserVerificationRequirement.Required,
                Extensions = new[]
                {
                    new WinWebAuthnExtension
                    {
                        // The hmac-secret extension is requested with this identifier and byte
                        // payload, passed through to the platform as given.
                        ExtensionIdentifier = "hmac-secret",
                        Extension = new byte[]{ 0x01, 0x00, 0x00, 0x00 }
                    }
                }
            };

            // An empty exclude list is passed as null. The timeout is regParams.Timeout when it is
            // positive, otherwise 120_000 milliseconds. Any result or exception goes back to the
            // worker task in RegisterMasterKeyAsync.
            return WinWebAuthn.AuthenticatorMakeCredential(hwnd, rpInfo, userInfo, credParams, clientData, options);
        }

        /// <summary>WinWebAuthn result → AttestationData for WCF.</summary>
        private static StandaloneAttestationData BuildAttestationData(
            WinWebAuthnCredentialAttestation result,
            string clientDataJson)
        {
            // The platform's raw pieces are decoded into an AttestationObject. The statement is
            // decoded according to the format type and then re-encoded as a whole to CBOR.
            var attestation = new AttestationObject
            {
                Format = result.FormatType,
                AuthenticatorData = AuthenticatorData.Decode(result.AuthenticatorData),
                AttestationStatement = AttestationStatement.Decode(
                    result.FormatType,
                    PeterO.Cbor.CBORObject.DecodeFromBytes(result.Attestation))
            };

            // The credential ID is passed through unchanged, and the client data is UTF-8 encoded
            // from the same string given to the authenticator.
            return new StandaloneAttestationData
            {
                CredentialId = result.CredentialId,
                ClientDataJson = System.Text.Encoding.UTF8.GetBytes(clientDataJson),
                AttestationObject = attestation.ToCbor().EncodeToBytes()
            };
        }

        #endregion
    }

    /// <summary>ViewModel for DataGrid rows (master authenticator list).</summary>
    public class MasterDeviceItem
    {
        /// <summary>Credential ID (Base64URL).</summary>
        public string CredentialId { get; set; }

        /// <summary>Name given at registration.</summary>
        public string Name { get; set; }

        /// <summary>Registration date (local time).</summary>
        public DateTime RegisteredAt { get; set; }

        /// <summary>Registrant.</summary>
        public string RegisteredBy { get; set; }
    }
}
