/*
 * Drives the administrator settings screen. It loads the RequireAdminAuth flag through
 * StandaloneSettingDefine and lists credentials from a CredentialFileStore, always looked up under
 * the fixed "admin" user entity. Changing RequireAdminAuth raises PropertyChanged, and the
 * constructor's handler turns that into SaveRequireAdminAuth unless _isLoading is set; Load and
 * the revert path set that flag so their writes are not saved back. Registration builds client
 * data around a fresh challenge, calls WinWebAuthn on a background thread with existing
 * credentials excluded, decodes the authenticator data and writes the new credential to the store.
 * Rename and delete change the store and then rebuild Devices from it; delete also turns the flag
 * off when no credential remains.
 */
using Misaria.Norterel.Fido2.Network.Data;
using Misaria.Norterel.Fido2.Utils.Encoding;
using Misaria.Norterel.FidoStandalone.Administrate.Helpers;
using Misaria.Norterel.FidoStandalone.Administrate.Properties;
using Misaria.Norterel.FidoStandalone.Common.Define;
using Misaria.Norterel.FidoStandalone.Common.Environment;
using Misaria.Norterel.FidoStandalone.Common.Store;
using Misaria.Norterel.WinWebAuthnApi;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace Misaria.Norterel.FidoStandalone.Administrate.ViewModels
{
    /// <summary>
    /// Administrator registration/settings screen.
    /// </summary>
    public class AdminSettingsViewModel : ViewModelBase
    {
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(AdminSettingsViewModel));

        /// <summary>
        /// While true, the constructor's handler skips saving. This lets Load and the revert in
        /// SaveRequireAdminAuth assign RequireAdminAuth without writing the value back through the
        /// service.
        /// </summary>
        private bool _isLoading;
        // The administrator credential store uses the Administrator subfolder of the logon user.
        private readonly CredentialFileStore _adminStore = new CredentialFileStore(StandalonePathConst.AdminCredentialDir);

        #region プロパティ

        private bool _requireAdminAuth;
        /// <summary>
        /// Whether administrator authentication is required.
        /// Saved via the service (changes immediately on toggle).
        /// </summary>
        public bool RequireAdminAuth
        {
            get { return _requireAdminAuth; }
            set
            {
                // Nothing is saved here directly; the PropertyChanged handler added in the
                // constructor reacts to this property's name and calls SaveRequireAdminAuth.
                SetProperty(ref _requireAdminAuth, value);
            }
        }

        private bool _isBusy;
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                SetProperty(ref _isBusy, value);
                // IsNotBusy has no backing field of its own, so its change notification is raised
                // here to keep bindings on it in step with IsBusy.
                OnPropertyChanged(nameof(IsNotBusy));
            }
        }

        public bool IsNotBusy => !_isBusy;

        private string _statusMessage;
        public string StatusMessage
        {
            get { return _statusMessage; }
            set { SetProperty(ref _statusMessage, value); }
        }

        #endregion

        /// <summary>Administrator authenticator list.</summary>
        public ObservableCollection<AdminDeviceItem> Devices { get; } = new ObservableCollection<AdminDeviceItem>();

        public AdminSettingsViewModel()
        {
            // Only RequireAdminAuth triggers a save, and only when _isLoading is false. Every
            // other property change passes through this handler with no effect.
            PropertyChanged += (s, e) =>
            {
                if (!_isLoading && e.PropertyName == nameof(RequireAdminAuth))
                {
                    SaveRequireAdminAuth();
                }
            };
        }

        #region Loading

        /// <summary>
        /// Loads settings and the authenticator list.
        /// </summary>
        public void Load()
        {
            logger.Info("Administrator settings screen load starting");
            // Set before RequireAdminAuth is assigned so the loaded value is not saved straight
            // back. The finally block clears it even if loading or the refresh throws.
            _isLoading = true;
            try
            {
                var setting = StandaloneSettingDefine.Load();
                RequireAdminAuth = setting.RequireAdminAuth;
                logger.Info($"RequireAdminAuth={RequireAdminAuth}");
                // Filling Devices here matters for SaveRequireAdminAuth, which checks
                // Devices.Count before allowing the flag to be enabled.
                RefreshDevices();
            }
            finally
            {
                _isLoading = false;
            }
        }

        private void RefreshDevices()
        {
            // The list is rebuilt from the store on every call, so the bound collection matches
            // what register, rename or delete left in the store. Rows are ordered oldest first,
            // and the UTC RegisteredAt is converted to local time for display only.
            Devices.Clear();
            var creds = _adminStore.GetDevices(MakeAdminUserEntity());
            foreach (var d in creds.OrderBy(d => d.RegisteredAt))
            {
                Devices.Add(new AdminDeviceItem
                {
                    CredentialId = d.CredentialId,
                    Name = d.DeviceName,
                    RegisteredAt = d.RegisteredAt.ToLocalTime(),
                    RegisteredBy = d.RegisteredBy
                });
            }
            logger.Info($"Administrator authenticator list update completed. {Devices.Count} items");
        }

        #endregion

        #region Toggle Save

        /// <summary>
        /// Saves when the toggle is changed.
        /// Prevents enabling if there is no authenticator.
        /// </summary>
        public void SaveRequireAdminAuth()
        {
            // If RequireAdminAuth=true, verify at least one authenticator is registered.
            if (RequireAdminAuth && Devices.Count == 0)
            {
                // With no rows in Devices, enabling is refused. The user is warned, and the flag
                // is set back without ever touching the stored setting.
                MessageBox.Show(
                    AdminStrings.AdminMsgNoAuthBody,
                    AdminStrings.AdminMsgNoAuthTitle,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                logger.Warn("Attempt to enable administrator authentication: canceled the change because no authenticator is registered.");

                // Revert without triggering the setter
                _isLoading = true;
                // Because _isLoading is raised around this write, the handler does not save, and
                // the toggle shows false again.
                RequireAdminAuth = false;
                _isLoading = false;
                return;
            }

            // Save the common settings via the service
            try
            {
                // The full settings are reloaded and only this field is changed, so the other
                // fields are written back exactly as loaded.
                var setting = StandaloneSettingDefine.Load();
                setting.RequireAdminAuth = RequireAdminAuth;
                StandaloneSettingDefine.SaveViaService(setting);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to save RequireAdminAuth.", ex);
                // Returns before the success message; the exception text is shown on the status
                // line in its place.
                StatusMessage = ex.Message;
                return;
            }

            StatusMessage = RequireAdminAuth ? AdminStrings.AdminMsgAuthEnabled : AdminStrings.AdminMsgAuthDisabled;
            logger.Info($"Saved RequireAdminAuth={RequireAdminAuth}.");
        }

        #endregion

        #region Registration

        /// <summary>
        /// Administrator authenticator registration.
        /// Runs WinWebAuthn directly per design (does not go through a user PC service, which in context=user mode would register to a different store).
        /// </summary>
        public async Task<string> RegisterAdminCredentialAsync(IntPtr hwnd)
        {
            // IsBusy covers the whole call and is cleared in the finally block. Every return,
            // including each early null return, therefore re-enables the UI.
            IsBusy = true;
            StatusMessage = AdminStrings.AdminMsgRegistering;

            try
            {
                var userEntity = MakeAdminUserEntity();
                // Existing credentials are read once here and passed to CallWinWebAuthn as the
                // exclude list. The authenticator can then reject a key already registered for the
                // admin user.
                var existingDevices = _adminStore.GetDevices(userEntity);

                // Get RP settings
                var setting = StandaloneSettingDefine.Load();
                string rpId = setting.RpId;
                string rpName = setting.RpName;
                string origin = "https://" + rpId;

                // Create a 32-byte random challenge (discarded after this method)
                var challengeBytes = new byte[32];
                using (var rng = new RNGCryptoServiceProvider())
                {
                    // Fills all 32 bytes from the cryptographic RNG. The challenge is not stored
                    // anywhere and is used only inside clientDataJson.
                    rng.GetBytes(challengeBytes);
                }
                // Encoded with web-safe Base64 before it is placed into the JSON text.
                string challenge = WebSafeBase64Converter.Encode(challengeBytes);

                // Assembled by hand in the WebAuthn client data shape with type webauthn.create.
                // CallWinWebAuthn hands this exact string to the platform with SHA-256 as the hash
                // algorithm.
                string clientDataJson =
                    "{\"type\":\"webauthn.create\",\"challenge\":\"" + challenge + "\",\"origin\":\"" + origin + "\",\"crossOrigin\":false}";

                StatusMessage = AdminStrings.AdminMsgTouchKey;

                // WinWebAuthn call (on background thread)
                WinWebAuthnCredentialAttestation wwaResult = null;
                Exception wwaException = null;

                ForegroundWindowHelper.AllowWebAuthnDialogForeground();
                // The blocking native call runs off the UI thread. Exceptions are captured into
                // wwaException rather than propagating out of Task.Run, then mapped to status
                // messages after the await.
                await Task.Run(() =>
                {
                    try
                    {
                        wwaResult = CallWinWebAuthn(hwnd, rpId, rpName, clientDataJson, existingDevices);
                    }
                    catch (WinWebAuthnUserCancelledException ex)
                    {
                        wwaException = ex;
                    }
                    catch (WinWebAuthnAlreadyRegisteredException ex)
                    {
                        wwaException = ex;
                    }
                    catch (WinWebAuthnCancelCalledException ex)
                    {
                        wwaException = ex;
                    }
                    catch (Exception ex)
                    {
                        // Only unexpected failures are logged here; the three exception types
                        // above are expected outcomes handled after the await.
                        logger.Warn("WinWebAuthn call failed", ex);
                        wwaException = ex;
                    }
                });

                // Error handling
                if (wwaException is WinWebAuthnUserCancelledException)
                {
                    StatusMessage = AdminStrings.CommonMsgCanceled;
                    return null;
                }
                if (wwaException is WinWebAuthnAlreadyRegisteredException)
                {
                    StatusMessage = AdminStrings.UserMsgKeyAlreadyRegistered;
                    MessageBox.Show(AdminStrings.UserDlgAlreadyRegisteredBody,
                        AdminStrings.UserDlgAlreadyRegisteredTitle,
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return null;
                }
                if (wwaException is WinWebAuthnCancelCalledException)
                {
                    StatusMessage = AdminStrings.UserMsgTimeoutOrCanceled;
                    return null;
                }
                // Any exception other than the three known types ends up here, and its message is
                // embedded in the generic authenticator error.
                if (wwaException != null)
                {
                    StatusMessage = string.Format(AdminStrings.UserMsgAuthenticatorError, wwaException.Message);
                    return null;
                }

                // Parse AuthenticatorData
                StandaloneDeviceCredential newDevice;
                try
                {
                    // Credential id, public key, AAGUID and sign count are all read from the
                    // decoded authenticator data returned by WinWebAuthn.
                    var authData = AuthenticatorData.Decode(wwaResult.AuthenticatorData);
                    var attestData = authData.AttestationData;

                    // Without a credential id and public key the credential could not be stored or
                    // verified later, so registration stops here and returns null.
                    if (attestData == null || attestData.CredentialId == null || attestData.PublicKey == null)
                    {
                        StatusMessage = AdminStrings.AdminMsgNoPublicKey;
                        return null;
                    }

                    // Extract AAGUID (filter all-zero)
                    string aaguidStr = string.Empty;
                    // Only a 16-byte AAGUID that is not all zero goes through the Guid
                    // constructor. Any other input leaves aaguidStr as it was initialized.
                    if (attestData.Aaguid != null && attestData.Aaguid.Length == 16)
                    {
                        bool allZero = attestData.Aaguid.All(b => b == 0);
                        if (!allZero)
                        {
                            aaguidStr = new Guid(attestData.Aaguid).ToString();
                        }
                    }

                    // Sequential numbering: "Administrator Key", "Administrator Key (2)"
                    string defaultName = GenerateUniqueName("Administrator Key");

                    // PublicKey holds web-safe Base64 of the key's CBOR encoding, and
                    // PublicKeyAlgorithm holds the algorithm as an integer. RegisteredAt is UTC
                    // and is converted to local time only in RefreshDevices.
                    newDevice = new StandaloneDeviceCredential
                    {
                        CredentialId = WebSafeBase64Converter.Encode(attestData.CredentialId),
                        PublicKey = WebSafeBase64Converter.Encode(attestData.PublicKey.ToCbor().EncodeToBytes()),
                        PublicKeyAlgorithm = attestData.PublicKey.Algorithm.EncodeToInt(),
                        Aaguid = aaguidStr,
                        DeviceName = defaultName,
                        SignCount = authData.SignCount,
                        RegisteredAt = DateTime.UtcNow,
                        RegisteredBy = GetCurrentUserName()
                    };
                }
                catch (Exception ex)
                {
                    logger.Error("Failed to parse AttestationData", ex);
                    StatusMessage = string.Format(AdminStrings.AdminMsgAttestationParseError, ex.Message);
                    return null;
                }

                // Write directly via CredentialFileStore (same store as the one the service side refers to in context=user mode)
                if (!_adminStore.RegisterDevice(userEntity, newDevice))
                {
                    // A false result from RegisterDevice ends registration without refreshing the
                    // list, and null is returned.
                    StatusMessage = AdminStrings.AdminMsgWriteFailed;
                    return null;
                }

                // Refreshing makes Devices.Count include the new key, which lets
                // SaveRequireAdminAuth allow enabling afterwards. The new credential id is
                // returned; every failure path returns null.
                RefreshDevices();
                StatusMessage = string.Format(AdminStrings.UserMsgRegistered, newDevice.DeviceName);
                logger.Info($"Administrator authenticator registration completed. DefaultName={newDevice.DeviceName}, RegisteredBy={newDevice.RegisteredBy}");
                return newDevice.CredentialId;
            }
            catch (Exception ex)
            {
                logger.Error("RegisterAdminCredentialAsync failed", ex);
                StatusMessage = string.Format(AdminStrings.CommonMsgError, ex.Message);
                return null;
            }
            finally
            {
                IsBusy = false;
            }
        }

        #endregion

        #region Rename/Delete

        /// <summary>
        /// Renames the authenticator with flat uniqueness.
        /// excludeCredentialId excludes its own name from uniqueness.
        /// </summary>
        public bool RenameDevice(string credentialId, string newName)
        {
            logger.Info($"Authenticator rename. CredentialId={credentialId}, NewName={newName}");
            // Uniqueness is checked against the other credentials only. For example, renaming to
            // "Key" while another row is named "Key" yields "Key (2)", while keeping a
            // credential's own name leaves it unchanged because its own entry is excluded.
            string uniqueName = GenerateUniqueName(newName, excludeCredentialId: credentialId);
            bool success = _adminStore.UpdateDeviceName(MakeAdminUserEntity(), credentialId, uniqueName);
            if (success)
            {
                RefreshDevices();
                StatusMessage = string.Format(AdminStrings.UserMsgRenamed, uniqueName);
            }
            else
            {
                // On failure the list is not refreshed and false is returned to the caller.
                StatusMessage = AdminStrings.UserMsgRenameFailed;
            }
            return success;
        }

        /// <summary>
        /// Deletes an authenticator.
        /// If RequireAdminAuth=true and the last one is being deleted, also automatically disable authentication and update the toggle on screen.
        /// </summary>
        public void DeleteDevice(string credentialId)
        {
            logger.Info($"Authenticator deletion. CredentialId={credentialId}");
            var userEntity = MakeAdminUserEntity();
            if (!_adminStore.RemoveCredentialById(userEntity, credentialId))
            {
                StatusMessage = AdminStrings.AdminMsgDeleteFailed;
                return;
            }

            // Devices must be refreshed before the count check below, because that check uses the
            // post-delete list.
            RefreshDevices();

            // If RequireAdminAuth=true and there are 0 -> force RequireAdminAuth=false and reflect in the toggle on screen
            var setting = StandaloneSettingDefine.Load();
            // The stored setting, not the on-screen toggle, decides whether to auto-disable. This
            // save has no catch, so a failure propagates to the caller after the credential has
            // already been removed.
            if (Devices.Count == 0 && setting.RequireAdminAuth)
            {
                setting.RequireAdminAuth = false;
                StandaloneSettingDefine.SaveViaService(setting);
                // This assignment is not guarded by _isLoading, so if it raises PropertyChanged
                // the handler saves false a second time. StatusMessage is set afterwards, so the
                // auto-disabled message is the one left showing.
                RequireAdminAuth = false;
                StatusMessage = AdminStrings.AdminMsgAuthAutoDisabled;
                logger.Info("All administrator authenticators were deleted, so RequireAdminAuth was automatically disabled.");
            }
            else
            {
                StatusMessage = AdminStrings.UserMsgDeleted;
            }
        }

        #endregion

        #region Internal utilities

        /// <summary>
        /// Appends a sequential number if the device name duplicates an existing one (e.g., "Administrator Key (2)").
        /// </summary>
        private string GenerateUniqueName(string desiredName, string excludeCredentialId = null)
        {
            // Names are read from the store rather than from Devices. Null names count as empty
            // strings, and List.Contains compares them ordinally and case-sensitively.
            var existingNames = _adminStore.GetDevices(MakeAdminUserEntity())
                .Where(d => excludeCredentialId == null || d.CredentialId != excludeCredentialId)
                .Select(d => d.DeviceName ?? string.Empty)
                .ToList();

            if (!existingNames.Contains(desiredName))
            {
                return desiredName;
            }

            // Tries "name (2)", "name (3)" and so on, returning the first free one. For example,
            // with "Administrator Key" and "Administrator Key (2)" both taken, the result is
            // "Administrator Key (3)". The list is finite, so the loop always ends.
            int suffix = 2;
            while (true)
            {
                string candidate = $"{desiredName} ({suffix})";
                if (!existingNames.Contains(candidate))
                {
                    return candidate;
                }
                suffix++;
            }
        }

        /// <summary>
        /// Constructs the virtual user entity for the administrator (Id="admin", Name="Administrator").
        /// </summary>
        private static PublicKeyCredentialUserEntity MakeAdminUserEntity()
        {
            // The id is the UTF-8 bytes of "admin". CallWinWebAuthn builds the same id and names
            // separately, and the store lookups must use the same user entity as the one
            // registered on the authenticator.
            byte[] idBytes = Encoding.UTF8.GetBytes("admin");
            return new PublicKeyCredentialUserEntity
            {
                Id = idBytes,
                Name = "Administrator",
                DisplayName = "Administrator"
            };
        }

        /// <summary>Returns the current logon user name (empty string on failure).</summary>
        private static string GetCurrentUserName()
        {
            try
            {
                // The null-conditional operators cover a null identity or user. Any exception
                // yields an empty string, so the RegisteredBy value alone never makes registration
                // fail.
                var identity = WindowsIdentity.GetCurrent();
                return AzureAdIdentityHelper.FormatListDisplayName(identity?.User?.Value, identity?.Name) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Calls WinWebAuthn directly (excludeCredentials uses the administrator authenticator list).
        /// Runs on a background thread.
        /// </summary>
        private static WinWebAuthnCredentialAttestation CallWinWebAuthn(
            IntPtr hwnd,
            string rpId,
            string rpName,
            string clientDataJson,
            IEnumerable<StandaloneDeviceCredential> existingDevices)
        {
            var clientData = new WinWebAuthnClientData
            {
                ClientDataJSON = clientDataJson,
                HashAlgId = WinWebAuthnHashAlgorithm.Sha256
            };

            var rpInfo = new WinWebAuthnRpEntityInfo
            {
                Id = rpId,
                Name = rpName
            };

            byte[] userIdBytes = Encoding.UTF8.GetBytes("admin");
            var userInfo = new WinWebAuthnUserEntityInfo
            {
                Id = userIdBytes,
                Name = "Administrator",
                DisplayName = "Administrator"
            };

            var credParams = new[]
            {
                new WinWebAuthnCredentialParameter
                {
                    CredentialType = WinWebAuthnPublicKeyCredentialType.PublicKey,
                    Alg = WinWebAuthnAlgorithm.ES256
                }
            };

            // Entries with empty ids are skipped, and the rest are decoded from web-safe Base64
            // back to raw bytes. An empty result becomes null in CredentialList, so no exclude
            // list is sent.
            var excludeList = existingDevices != null
                ? existingDevices
                    .Where(d => !string.IsNullOrEmpty(d.CredentialId))
                    .Select(d => new WinWebAuthnCredential
                    {
                        CredentialType = WinWebAuthnPublicKeyCredentialType.PublicKey,
                        Id = WebSafeBase64Converter.Decode(d.CredentialId)
                    })
                    .ToArray()
                : null;

            // Requires user verification and allows only cross-platform authenticators, with no
            // attestation and no resident key, and a 120000 ms timeout. ES256 is the only
            // algorithm offered in credParams.
            var options = new WinWebAuthnMakeCredentialOptions
            {
                AttestationConveyancePreference = WinWebAuthnAttestationConveyancePreference.None,
                AuthenticatorAttachment = WinWebAuthnAuthenticatorAttachment.CrossPlatform,
                BrowserInPrivateMode = false,
                CredentialList = (excludeList != null && excludeList.Length > 0) ? excludeList : null,
                TimeoutMilliseconds = 120000u,
                RequireResidentKey = false,
                PreferResidentKey = false,
                UserVerificationRequirement = WinWebAuthnUserVerificationRequirement.Required,
                Extensions = new WinWebAuthnExtension[]
                {
                    new WinWebAuthnExtension
                    {
                        // The hmac-secret extension is requested at creation, with its value bytes
                        // passed through as given.
                        ExtensionIdentifier = "hmac-secret",
                        Extension = new byte[] { 0x01, 0x00, 0x00, 0x00 }
                    }
                }
            };

            // A blocking native call. It returns the attestation or throws the WinWebAuthn
            // exceptions that RegisterAdminCredentialAsync maps to statuses.
            return WinWebAuthn.AuthenticatorMakeCredential(
                hwnd,
                rpInfo,
                userInfo,
                credParams,
                clientData,
                options);
        }

        #endregion
    }

    /// <summary>DataGrid row for administrator authenticators.</summary>
    public class AdminDeviceItem
    {
        /// <summary>
        /// CredentialId identifies the row for RenameDevice and DeleteDevice. RegisteredAt already
        /// holds local time here, as converted in RefreshDevices.
        /// </summary>
        public string CredentialId { get; set; }
        public string Name { get; set; }
        public DateTime RegisteredAt { get; set; }
        public string RegisteredBy { get; set; }
    }
}
