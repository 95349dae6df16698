/*
 * Drives one Windows logon tile that signs a user in with a FIDO authenticator plus a Windows
 * password. The tile can run in one of several modes: normal FIDO, password-only, forced
 * registration, unbound (the user types the account name) or a not-registered notice. LogonUI
 * calls the COM overrides on its own thread, while FIDO work runs on background threads. Those
 * threads push UI changes through base.Events and block in WaitForPin or WaitForNewPin until
 * GetSerialization or a cancel link pulses their lock. GetFieldState and the Show* helpers both
 * derive field visibility from _fidoState, _regPhase and the mode flags. On success,
 * _pendingAutoSubmit and OnCredentialsProvided lead LogonUI back into SetSelected,
 * GetSerialization and ReportResult.
 */
using CredProvider.NET.Interop2;
using Misaria.Norterel.Fido2.Data;
using Misaria.Norterel.FidoStandalone.Common.Define;
using Misaria.Norterel.FidoStandalone.Common.Environment;
using Misaria.Norterel.FidoStandalone.Common.Logging;
using Misaria.Norterel.FidoStandalone.Common.Security;
using Misaria.Norterel.FidoStandalone.Common.Store;
using Misaria.Norterel.FidoStandalone.CredentialProvider.Controller;
using Misaria.Norterel.FidoStandalone.CredentialProvider.Properties;
using Misaria.NorteRel.CredentialProvider.Common;
using HRESULT = Misaria.NorteRel.CredentialProvider.Common.Constants.HRESULT;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using static CredProvider.NET.Interop2.NativeMethods;

namespace Misaria.Norterel.FidoStandalone.CredentialProvider.Base
{
    public partial class StandaloneCpCredential : CredentialProviderCredentialBase
    {
        /// <summary>SetSelected が呼ばれた際に自動ログオンするかどうかのフラグ</summary>
        internal bool IsPendingAutoSubmit => _pendingAutoSubmit;

        /// <summary>
        /// The flags are all stored before any branch runs, and the branches are checked in
        /// priority order: not-registered, then unbound, then password-only, then registration. The
        /// first two return early. Normal FIDO mode leaves _fidoState at its field default and
        /// starts nothing here; SetSelected starts the work later, once Advise has supplied Events.
        /// </summary>
        public StandaloneCpCredential(
            string                   sid,
            string                   accountName,
            _CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus,
            StandaloneCpProvider     provider,
            bool                     passwordOnlyMode  = false,
            bool                     registrationMode  = false,
            bool                     unboundMode       = false,
            bool                     notRegisteredMode = false)
        {
            // Default status text. Each mode branch below overwrites it, so only the normal FIDO
            // tile keeps it until SetSelected.
            _statusMessage = CpStrings.ConnectFidoKey;
            // _pinInputLock pairs GetSerialization and AbortPinWait with WaitForPin. _pinSetLock
            // pairs them with WaitForNewPin. Each lock guards its own flags and entered values.
            _pinInputLock  = new object();
            _pinSetLock    = new object();
            // Stays zero until Advise obtains the LogonUI window. It is passed to every controller
            // call as the parent window for FIDO prompts.
            _logonUiHwnd   = IntPtr.Zero;

            _sid         = sid;
            _accountName = accountName;
            Cpus         = cpus;
            // Every tile built here is marked local. The base class reads this flag; nothing in
            // this class changes it afterwards.
            IsLocalUser  = true;

            // One log4net logger per instance, named after this type. It is also handed to the
            // static GetTileImage so that loader can log.
            logger = log4net.LogManager.GetLogger(typeof(StandaloneCpCredential));

            // Each tile owns its own controller. The controller performs authentication,
            // registration, recovery code checks and password cache writes for this tile only.
            _controller            = new StandaloneCpCredentialController();
            _provider              = provider;
            _passwordOnlyMode      = passwordOnlyMode;
            _registrationMode      = registrationMode;
            _unboundMode           = unboundMode;
            _notRegisteredMode     = notRegisteredMode;

            // Not-registered mode wins over every other flag. The tile shows only the notice, and
            // SetSelected, SetDeselected and GetSerialization all treat it as display-only.
            if (_notRegisteredMode)
            {
                // Informational display. Do not start FIDO authentication
                _statusMessage = CpStrings.NoFidoCredentialForAccount;
                return;
            }

            // Unbound mode begins at account entry. The sid and account name passed in are later
            // replaced by HandleUnboundUserNameSubmit, or cleared by ResetUnboundState.
            if (_unboundMode)
            {
                _fidoState     = FidoAuthState.UnboundUserNameInput;
                _statusMessage = CpStrings.EnterAccountId;
                return;
            }

            // Password-only mode reuses SuccessNoCache, the same state as manual password entry
            // after a FIDO touch. As a result, GetFieldState shows Password and Submit without a
            // separate state.
            if (_passwordOnlyMode)
            {
                // Password mode: show password input without requiring authenticator touch
                _fidoState     = FidoAuthState.SuccessNoCache;
                _statusMessage = CpStrings.EnterPassword;
                // ShowPasswordField() is called in SetSelected()
                // (Avoids null Events since Advise is not called yet)
            }
            else if (_registrationMode)
            {
                // Forced registration mode: FIDO is unregistered but allowed by settings
                _fidoState     = FidoAuthState.SuccessNoCache;   // Skip touch phase
                // This status stays until RegistrationThreadProc replaces it with the verification
                // or touch prompts.
                _statusMessage = CpStrings.EnterPasswordToRegister;
                // _regPhase tracks forced registration: PasswordInput, then Verifying, then
                // Registering, then Completed, with Failed for errors. GetFieldState and
                // SetSelected read it alongside _fidoState.
                _regPhase      = RegPhase.PasswordInput;
                // First show password input, then verify → register after touch
            }
            // During normal FIDO initialization, authentication is started from SetSelected()
            // (Because Events (ICredentialProviderCredentialEvents) is not connected yet at this point)
        }

        // ---- ICredentialProviderCredentialEvents connection ----

        public override int Advise(ICredentialProviderCredentialEvents pcpce)
        {
            // Only the nullness of the events object is logged, never the object itself.
            logger.Debug($"Advise: pcpce={(pcpce == null ? "null" : "non-null")}");
            // Clears the teardown mark that UnAdvise set. Without this, a tile that LogonUI
            // re-advises would keep skipping the UI updates in FidoAuthThreadProc and WaitForPin.
            _tearingDown = false;
            // The base keeps the events object. Every base.Events access in the Show* helpers
            // depends on this call having happened first.
            int hr = base.Advise(pcpce);
            // Get LogonUI hwnd via OnCreatingWindow and pass it to the authentication flow.
            if (pcpce != null)
            {
                try
                {
                    // OnCreatingWindow hands back the LogonUI window wrapper, and its fContext
                    // carries the raw handle value.
                    pcpce.OnCreatingWindow(out var hwnd);
                    // The unchecked cast reinterprets the value as an unsigned 32-bit number
                    // instead of throwing. For example, a value of -2 becomes 0xFFFFFFFE before
                    // being widened into the IntPtr.
                    _logonUiHwnd = new IntPtr(unchecked((uint)hwnd.fContext));
                    logger.Debug($"Advise: LogonUI hwnd = 0x{_logonUiHwnd.ToInt64():X}");
                }
                catch (Exception ex)
                {
                    // On failure _logonUiHwnd keeps its previous value (zero on a fresh tile), and
                    // Advise still returns the base result.
                    logger.Warn("Failed to get hwnd from OnCreatingWindow", ex);
                }
            }
            // The HRESULT comes from base.Advise alone. A failure while getting the window never
            // changes it.
            return hr;
        }

        public override int UnAdvise()
        {
            // Teardown entry point, paired with Advise.
            logger.Debug("UnAdvise: called");
            // Mark teardown so that background threads do not update the UI any more, then abort the running operation.
            _tearingDown = true;
            // Cancels the running FIDO operation, or wakes a blocked PIN wait. Any exception is
            // logged and swallowed so base.UnAdvise always runs.
            try { AbortCurrentOperation(); }
            catch (Exception ex) { logger.Warn("UnAdvise: AbortCurrentOperation failed", ex); }
            // The base drops its events reference here. After this, Show* helpers find no
            // ICredentialProviderCredentialEvents2 and take their fallback branch.
            return base.UnAdvise();
        }

        /// <summary>
        /// Loads the tile image embedded in the assembly (resource name ending with `TileImage.bmp`) and caches it.
        /// The load is attempted only once. Returns null if the image could not be loaded (the default tile is shown).
        /// </summary>
        private static System.Drawing.Bitmap GetTileImage(log4net.ILog logger)
        {
            // Do not redo acquisition/construction once attempted.
            if (_tileImageLoadAttempted) { return _tileImage; }
            // Double-checked locking. The unlocked check above serves every call after the first
            // attempt, and this lock makes only one thread do the load.
            lock (_tileImageLock)
            {
                // A second thread that waited on the lock finds the attempt already made and
                // returns the same cached result.
                if (_tileImageLoadAttempted) { return _tileImage; }
                // Any exception from resource lookup or Bitmap construction is caught below, so
                // tile rendering never fails because of the image.
                try
                {
                    var asm = Assembly.GetExecutingAssembly();
                    // Picks the first manifest resource whose name ends with TileImage.bmp,
                    // ignoring case. If several match, the order GetManifestResourceNames returns
                    // decides.
                    var res = System.Array.Find(asm.GetManifestResourceNames(),
                        n => n.EndsWith("TileImage.bmp", System.StringComparison.OrdinalIgnoreCase));
                    // A missing resource is not treated as an error. It leaves _tileImage null,
                    // which makes GetBitmapValue fall back to the base image.
                    if (res == null)
                    {
                        logger.Warn("GetTileImage: embedded resource TileImage.bmp not found.");
                    }
                    else
                    {
                        // The Bitmap is built from the resource stream inside a using block, so
                        // the stream is disposed right after construction.
                        using (var s = asm.GetManifestResourceStream(res))
                        {
                            _tileImage = new System.Drawing.Bitmap(s);
                        }
                        logger.Info($"GetTileImage: loaded tile image (resource={res}).");
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn("GetTileImage: failed to load tile image.", ex);
                    // A failed load explicitly leaves the cache empty.
                    _tileImage = null;
                }
                // Set on success and on failure alike, so the load is attempted only once per
                // process. After a failure, every later call returns null without retrying.
                _tileImageLoadAttempted = true;
                // Returned inside the lock so the caller sees the value this attempt produced.
                return _tileImage;
            }
        }

        /// <summary>
        /// Returns the embedded tile image as HBITMAP for the tile image field.
        /// Falls back to the base implementation for other fields or when the image is not available.
        /// </summary>
        public override int GetBitmapValue(uint dwFieldID, out IntPtr phbmp)
        {
            // Only the tile image field gets the embedded bitmap. Every other ID goes straight to
            // the base implementation.
            if (dwFieldID == FieldId.TileImage)
            {
                // Loaded lazily on the first bitmap request and shared by every tile instance
                // through the static cache.
                var tile = GetTileImage(logger);
                if (tile != null)
                {
                    try
                    {
                        // Each call creates a new HBITMAP from the cached Bitmap, so repeated
                        // requests yield separate handles.
                        phbmp = tile.GetHbitmap();
                        logger.Debug($"GetBitmapValue: returned tile image (dwFieldID={dwFieldID})");
                        // Success ends here. Both failure paths below continue to the base
                        // fallback.
                        return HRESULT.S_OK;
                    }
                    catch (Exception ex)
                    {
                        // A GetHbitmap failure is logged, then treated the same as a missing
                        // image.
                        logger.Warn("GetBitmapValue: GetHbitmap failed.", ex);
                    }
                }
                // Reached when the image is null or GetHbitmap threw. The base then answers for
                // field 0.
                logger.Warn($"GetBitmapValue: could not return tile image, falling back to default processing (dwFieldID={dwFieldID})");
            }
            else
            {
                // Non-image fields are only logged and passed through unchanged.
                logger.Debug($"GetBitmapValue: dwFieldID={dwFieldID} (not an image field)");
            }
            // phbmp is set by the base on both the fallback and the non-image path.
            return base.GetBitmapValue(dwFieldID, out phbmp);
        }

        /// <summary>
        /// FieldId defines no checkbox or combo box, so this method and the five like it only log
        /// and return whatever the base returns.
        /// </summary>
        public override int GetCheckboxValue(uint dwFieldID, out int pbChecked, out string ppszLabel)
        {
            logger.Debug($"GetCheckboxValue: dwFieldID={dwFieldID} (E_NOTIMPL - this CP has no checkbox)");
            // Delegates unchanged to the base.
            return base.GetCheckboxValue(dwFieldID, out pbChecked, out ppszLabel);
        }

        /// <summary>
        /// Same pass-through pattern as GetCheckboxValue.
        /// </summary>
        public override int GetComboBoxValueCount(uint dwFieldID, out uint pcItems, out uint pdwSelectedItem)
        {
            logger.Debug($"GetComboBoxValueCount: dwFieldID={dwFieldID} (E_NOTIMPL - this CP has no combo box)");
            return base.GetComboBoxValueCount(dwFieldID, out pcItems, out pdwSelectedItem);
        }

        /// <summary>
        /// Same pass-through pattern as GetCheckboxValue.
        /// </summary>
        public override int GetComboBoxValueAt(uint dwFieldID, uint dwItem, out string ppszItem)
        {
            logger.Debug($"GetComboBoxValueAt: dwFieldID={dwFieldID} dwItem={dwItem} (E_NOTIMPL)");
            return base.GetComboBoxValueAt(dwFieldID, dwItem, out ppszItem);
        }

        /// <summary>
        /// Same pass-through pattern as GetCheckboxValue.
        /// </summary>
        public override int SetCheckboxValue(uint dwFieldID, int bChecked)
        {
            logger.Debug($"SetCheckboxValue: dwFieldID={dwFieldID} bChecked={bChecked} (E_NOTIMPL)");
            return base.SetCheckboxValue(dwFieldID, bChecked);
        }

        /// <summary>
        /// Same pass-through pattern as GetCheckboxValue.
        /// </summary>
        public override int SetComboBoxSelectedValue(uint dwFieldID, uint dwSelectedItem)
        {
            logger.Debug($"SetComboBoxSelectedValue: dwFieldID={dwFieldID} dwSelectedItem={dwSelectedItem} (E_NOTIMPL)");
            return base.SetComboBoxSelectedValue(dwFieldID, dwSelectedItem);
        }

        // ---- Selected / Deselected (authenticate at start of tile selection) ----

        public override int SetSelected(out int pbAutoLogon)
        {
            // The order of the checks below matters. Auto-logon requests come first, then states
            // that must survive reselection, then the mode screens, and only last a fresh FIDO
            // start.
            logger.Debug($"SetSelected: state={_fidoState}, pendingAutoSubmit={_pendingAutoSubmit}, pwdChangeAutoLogon={_passwordChangeAutoLogonTriggered}, passwordOnly={_passwordOnlyMode}, unbound={_unboundMode}, notRegistered={_notRegisteredMode}");

            // After authentication (Success), auto-logon when LogonUI requests.
            if (_pendingAutoSubmit)
            {
                // Cleared before answering, so exactly one SetSelected after OnCredentialsProvided
                // requests auto-logon. With pbAutoLogon = 1, LogonUI proceeds to GetSerialization.
                _pendingAutoSubmit = false;
                pbAutoLogon = 1;
                logger.Info("SetSelected: auto-logon");
                return HRESULT.S_OK;
            }

            // Unlike _pendingAutoSubmit, this flag is not cleared here. Every SetSelected keeps
            // requesting auto-logon until ResetState, ResetUnboundState or
            // EnterPasswordChangeRequiredState clears it.
            if (_passwordChangeAutoLogonTriggered)
            {
                pbAutoLogon = 1;
                logger.Info("SetSelected: auto-logon after password change");
                return HRESULT.S_OK;
            }

            // Password change required: keep the password change input fields displayed.
            if (_fidoState == FidoAuthState.PasswordChangeRequired)
            {
                // Re-pushes the change-password screen, because LogonUI may redraw the tile from
                // its own field cache on reselection.
                logger.Info("SetSelected: maintaining password change required state");
                ShowPasswordChangeFields();
                pbAutoLogon = 0;
                return HRESULT.S_OK;
            }

            // A not-registered tile never starts FIDO or password work, whatever _fidoState holds.
            if (_notRegisteredMode)
            {
                // Display-only. No-op to avoid false authentication progression
                logger.Info("SetSelected: unregistered notice mode. Information display only");
                pbAutoLogon = 0;
                return HRESULT.S_OK;
            }

            // Unbound mode: show account name (user name) input first.
            if (_unboundMode && (_fidoState == FidoAuthState.UnboundUserNameInput || _fidoState == FidoAuthState.Idle || _fidoState == FidoAuthState.Failed))
            {
                // Accepted only from account input, Idle or Failed. An unbound tile that is
                // Running or at password entry falls through to the checks below and keeps its
                // progress.
                logger.Info("SetSelected: unbound mode. Showing user name input field");
                // ResetUnboundState also clears _passwordOnlyMode and _registrationMode. An
                // unbound tile that failed in a mode entered after account resolution therefore
                // restarts at account entry.
                ResetUnboundState();
                ShowUserNameInputField();
                pbAutoLogon = 0;
                return HRESULT.S_OK;
            }

            if (_passwordOnlyMode)
            {
                logger.Info("SetSelected: password mode. Showing password input field");
                // State and status are set again on every selection. ReportResult may have left an
                // error message, and ShowPasswordField can only push the field now that Advise has
                // connected Events.
                _fidoState     = FidoAuthState.SuccessNoCache;
                _statusMessage = CpStrings.EnterPassword;
                ShowPasswordField();
                pbAutoLogon = 0;
                return HRESULT.S_OK;
            }

            if (_registrationMode)
            {
                logger.Info($"SetSelected: forced registration mode. phase={_regPhase}");
                // Start from PasswordInput on first visit, and restart after a failed registration.
                if (_regPhase == RegPhase.PasswordInput || _regPhase == RegPhase.Failed)
                {
                    _regPhase      = RegPhase.PasswordInput;
                    _fidoState     = FidoAuthState.SuccessNoCache;
                    _statusMessage = CpStrings.EnterPasswordToRegister;
                    ShowPasswordField();
                }
                pbAutoLogon = 0;
                return HRESULT.S_OK;
            }

            // Idempotency guard: LogonUI can call SetSelected multiple times.
            // During WaitingForPin / Running / SuccessNoCache keep the in-progress UI without restarting the
            // authentication thread (otherwise duplicate PIN prompts / WebAuthn calls would occur).
            if (_fidoState == FidoAuthState.SuccessNoCache
                || _fidoState == FidoAuthState.WaitingForPin
                || _fidoState == FidoAuthState.Running)
            {
                logger.Debug($"SetSelected: authentication in progress, not restarting (state={_fidoState})");
                pbAutoLogon = 0;
                return HRESULT.S_OK;
            }

            // FIDO authentication required (tile selected from initial state or failed state)
            ResetState();
            StartFidoAuthentication();
            pbAutoLogon = 0;
            return HRESULT.S_OK;
        }

        public override int SetDeselected()
        {
            // The branches mirror SetSelected. Some states are kept so that reselecting the tile
            // resumes them; others are aborted and reset.
            logger.Info($"SetDeselected: state={_fidoState}, passwordOnly={_passwordOnlyMode}, registration={_registrationMode}, regPhase={_regPhase}, unbound={_unboundMode}, notRegistered={_notRegisteredMode}");

            // The notice tile holds no state worth clearing.
            if (_notRegisteredMode) return HRESULT.S_OK;

            // The change-password screen is kept, but the half-typed new and confirm passwords are
            // dropped, so reselecting the tile starts the entry again.
            if (_fidoState == FidoAuthState.PasswordChangeRequired)
            {
                _enteredNewPassword     = null;
                _enteredConfirmPassword = null;
                return HRESULT.S_OK;
            }

            // Unbound mode: abort a running authentication and return to the account input state.
            if (_unboundMode && !_passwordOnlyMode && !_registrationMode)
            {
                // Typed passwords are kept, so reselecting returns to the same password prompt
                // without another touch.
                if (_fidoState == FidoAuthState.SuccessNoCache)
                {
                    // Keep the password input state
                    return HRESULT.S_OK;
                }
                // Only live FIDO work is cancelled. In Failed or account-input states there is
                // nothing to abort.
                if (_fidoState == FidoAuthState.Running || _fidoState == FidoAuthState.WaitingForPin)
                {
                    AbortCurrentOperation();
                }
                // Discards the resolved sid and account. The next SetSelected then shows the
                // account name input again.
                ResetUnboundState();
                return HRESULT.S_OK;
            }

            if (_passwordOnlyMode)
            {
                // Password-only mode clears both the typed and the submitted password, and
                // restores the plain prompt text in place of any error.
                _enteredPassword   = null;
                _currentPassword   = null;
                _statusMessage     = CpStrings.EnterPassword;
                return HRESULT.S_OK;
            }

            if (_registrationMode)
            {
                // After a completed registration, the verified password and the pending auto-logon
                // must survive deselection, or the logon would never finish.
                if (_regPhase == RegPhase.Completed && _fidoState == FidoAuthState.SuccessNoCache)
                {
                    // Keep Completed so that the pending auto-logon can proceed.
                    return HRESULT.S_OK;
                }
                // Verifying and Registering are left running on their thread. Only the input and
                // failed phases drop the typed password.
                if (_regPhase == RegPhase.PasswordInput || _regPhase == RegPhase.Failed)
                {
                    _enteredPassword = null;
                    _currentPassword = null;
                }
                return HRESULT.S_OK;
            }

            // A normal tile waiting for a manual password keeps the touch result, so the user is
            // not asked to touch the key again.
            if (_fidoState == FidoAuthState.SuccessNoCache)
            {
                // Keep the password input state
                return HRESULT.S_OK;
            }

            // Running, WaitingForPin, SettingPin, Failed and every other remaining state abort any
            // background operation. ResetState then returns to Idle, so the next SetSelected
            // starts a new authentication.
            AbortCurrentOperation();
            ResetState();
            return HRESULT.S_OK;
        }

        // ---- GetFieldState ----

        public override int GetFieldState(
            uint dwFieldID,
            out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs,
            out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis)
        {
            // Logs the inputs and, once GetFieldStateImpl has run, the HRESULT in hex with both
            // resulting states.
            logger.Debug($"GetFieldState: Start dwFieldID={dwFieldID} state={_fidoState} unbound={_unboundMode}");
            int result = GetFieldStateImpl(dwFieldID, out pcpfs, out pcpfis);
            logger.Debug($"GetFieldState: Finish dwFieldID={dwFieldID} hr={result:X} pcpfs={pcpfs} pcpfis={pcpfis}");
            return result;
        }

        /// <summary>
        /// Derives each field's visibility purely from the current mode flags and states. It must
        /// agree with what the Show* helpers push live, because LogonUI may query either one.
        /// </summary>
        private int GetFieldStateImpl(
            uint dwFieldID,
            out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs,
            out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis)
        {
            // Defaults to not interactive. Only the one input that should take focus in each state
            // overrides it to CPFIS_FOCUSED.
            pcpfis = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE;

            // The image is shown in every mode, on both the small and the selected tile.
            if (dwFieldID == FieldId.TileImage)
            {
                pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH;
                return HRESULT.S_OK;
            }

            // Informational display only: show title, user name and status only.
            if (_notRegisteredMode)
            {
                // Only title, user name and status are visible, so the notice tile has no input or
                // link at all.
                switch (dwFieldID)
                {
                    case FieldId.Title:
                    case FieldId.UserName: pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH; return HRESULT.S_OK;
                    case FieldId.Status:   pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE; return HRESULT.S_OK;
                    default:               pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN; return HRESULT.S_OK;
                }
            }

            // Password change required: show only the new password / confirm password inputs
            if (_fidoState == FidoAuthState.PasswordChangeRequired)
            {
                // Takes precedence over SettingPin and the general rules. Only the two
                // new-password inputs and Submit remain, with focus on NewPassword.
                switch (dwFieldID)
                {
                    case FieldId.Title:
                    case FieldId.UserName:        pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH;          return HRESULT.S_OK;
                    case FieldId.Status:          pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE; return HRESULT.S_OK;
                    case FieldId.NewPassword:
                        pcpfs  = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE;
                        pcpfis = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED;
                        return HRESULT.S_OK;
                    case FieldId.Submit:
                    case FieldId.ConfirmPassword: pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE; return HRESULT.S_OK;
                    default:                      pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;                   return HRESULT.S_OK;
                }
            }

            // Setting a new PIN (ForcePinChange): new PIN / confirm PIN inputs, submit button and cancel link
            if (_fidoState == FidoAuthState.SettingPin)
            {
                // The cancel link stays visible while setting a PIN, because it is the only way
                // out. CommandLinkClicked routes it to AbortNewPinWait in this state.
                switch (dwFieldID)
                {
                    case FieldId.Title:
                    case FieldId.UserName:   pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH;          return HRESULT.S_OK;
                    case FieldId.Status:     pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE; return HRESULT.S_OK;
                    case FieldId.NewPin:
                        pcpfs  = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE;
                        pcpfis = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED;
                        return HRESULT.S_OK;
                    case FieldId.Submit:
                    case FieldId.PinCancelLink:
                    case FieldId.ConfirmPin: pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE; return HRESULT.S_OK;
                    default:                 pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;                   return HRESULT.S_OK;
                }
            }

            // General rules for every mode that has no full-screen override above.
            switch (dwFieldID)
            {
                case FieldId.Title:
                    pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH;
                    break;

                case FieldId.UserName:
                    // In unbound mode the name appears only after HandleUnboundUserNameSubmit
                    // fills _accountName. For example, a null or empty name hides the field.
                    if (_unboundMode)
                    {
                        // Hidden until the account has been resolved
                        pcpfs = string.IsNullOrEmpty(_accountName)
                            ? _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN
                            : _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE;
                        break;
                    }
                    pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH;
                    break;

                case FieldId.UserNameInput:
                    // Show account name input field in unbound mode with focus
                    if (_unboundMode && _fidoState == FidoAuthState.UnboundUserNameInput)
                    {
                        pcpfs  = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE;
                        pcpfis = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED;
                    }
                    else
                    {
                        pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
                    }
                    break;

                case FieldId.SignInTo:
                    // "Sign in to" hint: only during unbound account input, and only if it should be shown
                    pcpfs = (_unboundMode && _fidoState == FidoAuthState.UnboundUserNameInput
                             && LogonTargetConvention.ShouldShow)
                        ? _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE
                        : _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
                    break;

                case FieldId.Status:
                    // In password-only mode the status line appears only once a logon or
                    // verification failure has set _passwordInputError.
                    if (_passwordOnlyMode)
                    {
                        // Password-only mode: shown only after an input error
                        pcpfs = _passwordInputError
                            ? _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE
                            : _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
                        break;
                    }
                    if (_registrationMode)
                    {
                        // In forced registration the status is visible during verification,
                        // registration and failure. During PasswordInput it shows only when a
                        // verification failure left an error.
                        pcpfs = (_regPhase == RegPhase.Verifying
                              || _regPhase == RegPhase.Registering
                              || _regPhase == RegPhase.Failed
                              || (_regPhase == RegPhase.PasswordInput && _passwordInputError))
                            ? _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE
                            : _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
                        break;
                    }
                    // In the remaining modes, status is shown while working, on failure, in the
                    // recovery screens and during account entry. It is hidden at PIN entry and at
                    // manual password entry.
                    pcpfs = (_fidoState == FidoAuthState.Running
                               || _fidoState == FidoAuthState.Failed
                               || _fidoState == FidoAuthState.RecoveryInput
                               || _fidoState == FidoAuthState.RecoveryPasswordInput
                               || _fidoState == FidoAuthState.UnboundUserNameInput)
                        ? _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE
                        : _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
                    break;

                case FieldId.ActionLink:
                    // Cancel / Retry link
                    if (_unboundMode && _fidoState == FidoAuthState.SuccessNoCache)
                    {
                        pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE;
                        break;
                    }
                    // A tile that started in password-only mode has no cancel or retry link.
                    if (_passwordOnlyMode)
                    {
                        pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
                        break;
                    }
                    if (_registrationMode)
                    {
                        // In registration mode the link is offered only while the authenticator
                        // step runs (Cancel) or after a failure (Retry). It is hidden during
                        // password verification.
                        pcpfs = (_regPhase == RegPhase.Registering || _regPhase == RegPhase.Failed)
                            ? _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE
                            : _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
                        break;
                    }
                    // In normal mode the link appears while running, on failure, and at manual
                    // password entry. In unbound mode the SuccessNoCache case was already handled
                    // above.
                    pcpfs = (_fidoState == FidoAuthState.Running
                          || _fidoState == FidoAuthState.Failed
                          || (_fidoState == FidoAuthState.SuccessNoCache && !_unboundMode))
                        ? _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE
                        : _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
                    break;

                case FieldId.Password:
                    // In registration mode the password field is shown only in PasswordInput.
                    // Recovery states never apply here, because EnterRecoveryInputMode is
                    // reachable only outside registration.
                    if (_registrationMode)
                    {
                        // Registration mode: password input only during PasswordInput
                        if (_regPhase == RegPhase.PasswordInput)
                        {
                            pcpfs  = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE;
                            pcpfis = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED;
                        }
                        else
                        {
                            pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
                        }
                        break;
                    }
                    // The Password field serves three inputs: the manual logon password, the
                    // recovery code in RecoveryInput, and the password after a verified recovery
                    // code.
                    if (_passwordOnlyMode
                        || _fidoState == FidoAuthState.SuccessNoCache
                        || _fidoState == FidoAuthState.RecoveryInput
                        || _fidoState == FidoAuthState.RecoveryPasswordInput)
                    {
                        pcpfs  = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE;
                        pcpfis = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED;
                    }
                    else
                    {
                        pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
                    }
                    break;

                case FieldId.Submit:
                    if (_registrationMode)
                    {
                        // Submit appears in PasswordInput, and during PIN entry for the
                        // registration ceremony.
                        pcpfs = (_regPhase == RegPhase.PasswordInput || _fidoState == FidoAuthState.WaitingForPin)
                            ? _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE
                            : _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
                        break;
                    }
                    // Submit is visible in every state that waits for typed input: password,
                    // recovery code, account name or PIN.
                    pcpfs = (_passwordOnlyMode
                          || _fidoState == FidoAuthState.SuccessNoCache
                          || _fidoState == FidoAuthState.RecoveryInput
                          || _fidoState == FidoAuthState.RecoveryPasswordInput
                          || _fidoState == FidoAuthState.UnboundUserNameInput
                          || _fidoState == FidoAuthState.WaitingForPin)
                        ? _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE
                        : _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
                    break;

                case FieldId.PinLabel:
                case FieldId.PinCancelLink:
                    // PIN prompt and cancel link stay hidden in password-only mode and the
                    // recovery screens, even if _fidoState says otherwise.
                    if (_passwordOnlyMode
                        || _fidoState == FidoAuthState.RecoveryInput
                        || _fidoState == FidoAuthState.RecoveryPasswordInput)
                    {
                        pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
                        break;
                    }
                    // These are visible only while WaitForPin blocks the FIDO thread.
                    pcpfs = _fidoState == FidoAuthState.WaitingForPin
                        ? _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE
                        : _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
                    break;

                case FieldId.Pin:
                    // Same exclusions as the PIN label, with focus added when visible.
                    if (_passwordOnlyMode
                        || _fidoState == FidoAuthState.RecoveryInput
                        || _fidoState == FidoAuthState.RecoveryPasswordInput)
                    {
                        pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
                        break;
                    }
                    if (_fidoState == FidoAuthState.WaitingForPin)
                    {
                        pcpfs  = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE;
                        pcpfis = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED;
                    }
                    else
                    {
                        pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
                    }
                    break;

                case FieldId.RecoveryLogonLink:
                    // Shown only in the Failed state of normal FIDO authentication.
                    pcpfs = (_fidoState == FidoAuthState.Failed && !_passwordOnlyMode && !_registrationMode)
                        ? _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE
                        : _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
                    break;

                case FieldId.BackToNormalAuthLink:
                    // Shown only in recovery code input mode (RecoveryInput / RecoveryPasswordInput)
                    pcpfs = (_fidoState == FidoAuthState.RecoveryInput || _fidoState == FidoAuthState.RecoveryPasswordInput)
                        ? _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE
                        : _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
                    break;

                case FieldId.BackToAccountLink:
                    // Unbound mode: link back to the account input screen after a canceled authentication
                    pcpfs = (_fidoState == FidoAuthState.Failed && _failedByCancel && _unboundMode)
                        ? _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE
                        : _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
                    break;

                case FieldId.NewPassword:
                case FieldId.ConfirmPassword:
                    // Password change fields are shown only in the PasswordChangeRequired state
                    pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
                    break;

                case FieldId.NewPin:
                case FieldId.ConfirmPin:
                    // PIN setting fields are shown only in the SettingPin state
                    pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
                    break;

                default:
                    // IDs outside the 0 to 18 range defined in FieldId are rejected, while still
                    // returning a defined hidden state.
                    pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
                    return HRESULT.E_INVALIDARG;
            }

            // Every known field in the general switch ends here with S_OK.
            return HRESULT.S_OK;
        }

        // ---- GetStringValue ----

        public override int GetStringValue(uint dwFieldID, out string ppsz)
        {
            // Returns the current text for each field ID, and logs the value in a masked or
            // truncated form.
            logger.Debug($"GetStringValue: dwFieldID={dwFieldID} state={_fidoState}");

            int hr = HRESULT.S_OK;
            switch (dwFieldID)
            {
                case FieldId.Title:
                    // Fixed tile title, identical in every mode.
                    ppsz = "NorteRel® FIDO Logon Std.";
                    break;
                case FieldId.UserName:
                    // May be null on an unbound tile before account resolution, or after
                    // ResetUnboundState.
                    ppsz = _accountName;
                    break;
                case FieldId.UserNameInput:
                    // Re-supplies the partially typed account name, so a redraw does not wipe the
                    // input.
                    ppsz = _enteredUserName ?? string.Empty;
                    break;
                case FieldId.SignInTo:
                    // Computed on every call from the current input. It is empty when the hint is
                    // off or the target is unknown.
                    ppsz = BuildSignInToText();
                    break;
                case FieldId.Status:
                    ppsz = _statusMessage;
                    break;
                case FieldId.ActionLink:
                    // The action link label follows the state: Retry after a failure, Cancel
                    // otherwise.
                    ppsz = (_fidoState == FidoAuthState.Failed) ? CpStrings.Retry : CpStrings.Cancel;
                    break;
                case FieldId.Password:
                    // Secret inputs always read back as empty. Typed values reach this class only
                    // through SetStringValue.
                    ppsz = string.Empty;
                    break;
                case FieldId.Submit:
                    // Submit text by state: confirm-code in recovery input, Next at account entry,
                    // Set PIN while setting a PIN, Sign in otherwise. Show* helpers may push other
                    // labels directly with SetFieldString.
                    if (_fidoState == FidoAuthState.RecoveryInput)
                        ppsz = CpStrings.ConfirmRecoveryCode;
                    else if (_fidoState == FidoAuthState.UnboundUserNameInput)
                        ppsz = CpStrings.Next;
                    else if (_fidoState == FidoAuthState.SettingPin)
                        ppsz = CpStrings.SetPin;
                    else
                        ppsz = CpStrings.SignIn;
                    break;
                case FieldId.PinLabel:
                    // Fixed prompt text for the PIN label.
                    ppsz = CpStrings.EnterFidoKeyPin;
                    break;
                case FieldId.Pin:
                    // Like the password, the PIN is never echoed back.
                    ppsz = string.Empty;
                    break;
                case FieldId.PinCancelLink:
                    // The PIN cancel link always reads Cancel, whether it aborts PIN entry or
                    // new-PIN setup.
                    ppsz = CpStrings.Cancel;
                    break;
                case FieldId.RecoveryLogonLink:
                    ppsz = CpStrings.LogonWithRecoveryCode;
                    break;
                case FieldId.BackToNormalAuthLink:
                    ppsz = CpStrings.BackToNormalAuth;
                    break;
                case FieldId.BackToAccountLink:
                    ppsz = CpStrings.BackToAccountInput;
                    break;
                // Password change inputs start empty
                case FieldId.NewPassword:
                case FieldId.ConfirmPassword:
                    ppsz = string.Empty;
                    break;
                // PIN setting inputs start empty
                case FieldId.NewPin:
                case FieldId.ConfirmPin:
                    ppsz = string.Empty;
                    break;
                default:
                    // An unknown field returns null together with E_INVALIDARG.
                    ppsz = null;
                    hr = HRESULT.E_INVALIDARG;
                    break;
            }

            // Builds a log-safe version of the value. Password and Pin are logged by length only;
            // any other string is cut at 50 characters. For example, a 60-character status logs
            // its first 50 characters followed by "...".
            string sv;
            if (ppsz == null)
                sv = "null";
            else if (dwFieldID == FieldId.Password || dwFieldID == FieldId.Pin)
                sv = $"[length={ppsz.Length}]";
            else
                sv = ppsz.Length > 50 ? ppsz.Substring(0, 50) + "..." : ppsz;

            // The returned hr is whatever the switch chose: S_OK, or E_INVALIDARG for unknown IDs.
            logger.Debug($"GetStringValue: dwFieldID={dwFieldID} hr={hr:X} value={sv}");
            return hr;
        }

        public override int SetStringValue(uint dwFieldID, string psz)
        {
            // Only the length is logged, because the value may be a password, PIN or recovery
            // code. A null value logs as 0.
            var len = psz?.Length ?? 0;
            logger.Debug($"SetStringValue: dwFieldID={dwFieldID} length={len}");

            if (dwFieldID == FieldId.Password)
            {
                // The Password field also carries the recovery code in RecoveryInput.
                // GetSerialization decides from _fidoState what the value means.
                _enteredPassword = psz;
                return HRESULT.S_OK;
            }

            if (dwFieldID == FieldId.Pin)
            {
                // Read by WaitForPin after GetSerialization pulses _pinInputLock. WaitForPin
                // resets it to empty before each prompt, so a stale PIN is not reused.
                _enteredPin = psz;
                return HRESULT.S_OK;
            }

            else if (dwFieldID == FieldId.UserNameInput)
            {
                // Each edit refreshes the "Sign in to" hint live while the user types.
                _enteredUserName = psz;
                UpdateSignInToField();
                return HRESULT.S_OK;
            }

            // Password change required: new password inputs
            else if (dwFieldID == FieldId.NewPassword)
            {
                // Read through GetInputNewPassword by the base during a password change, and by
                // SaveNewPasswordCacheAfterChange afterwards.
                _enteredNewPassword = psz;
                return HRESULT.S_OK;
            }
            else if (dwFieldID == FieldId.ConfirmPassword)
            {
                // Compared by the base class against the new password (see
                // MessageNewPasswordUnmatch).
                _enteredConfirmPassword = psz;
                return HRESULT.S_OK;
            }

            // ForcePinChange: new PIN inputs
            else if (dwFieldID == FieldId.NewPin)
            {
                // Validated and copied under _pinSetLock in GetSerialization before WaitForNewPin
                // reads it.
                _enteredNewPin = psz;
                return HRESULT.S_OK;
            }
            else if (dwFieldID == FieldId.ConfirmPin)
            {
                // Used only for the equality check in GetSerialization. It is never passed to the
                // authenticator.
                _enteredConfirmPin = psz;
                return HRESULT.S_OK;
            }

            // Read-only fields such as Title or Status, and unknown IDs, are rejected with
            // E_NOTIMPL.
            logger.Warn($"SetStringValue: unknown dwFieldID={dwFieldID}, E_NOTIMPL");
            return HRESULT.E_NOTIMPL;
        }

        public override int GetSubmitButtonValue(uint dwFieldID, out uint pdwAdjacentTo)
        {
            // LogonUI asks where to draw the submit button. The answer must match the input that
            // currently has focus.
            logger.Debug($"GetSubmitButtonValue: Start dwFieldID={dwFieldID} state={_fidoState}");

            // Submit is the only button field. Any other ID is rejected below.
            if (dwFieldID == FieldId.Submit)
            {
                // The submit button is placed next to the input box of the current state.
                if (_fidoState == FidoAuthState.UnboundUserNameInput)
                    pdwAdjacentTo = FieldId.UserNameInput;
                else if (_fidoState == FidoAuthState.PasswordChangeRequired)
                    pdwAdjacentTo = FieldId.ConfirmPassword;
                else if (_fidoState == FidoAuthState.SettingPin)
                    pdwAdjacentTo = FieldId.ConfirmPin;
                else
                pdwAdjacentTo = FieldId.Password;
                // For example, in SettingPin the button sits next to ConfirmPin. In every state
                // not listed, including PIN entry and recovery, it sits next to Password.
                logger.Debug($"GetSubmitButtonValue: Finish (S_OK) pdwAdjacentTo={pdwAdjacentTo}");
                return HRESULT.S_OK;
            }

            // The out value is zeroed for the invalid ID.
            pdwAdjacentTo = 0;
            logger.Warn($"GetSubmitButtonValue: Finish (E_INVALIDARG) unknown dwFieldID={dwFieldID}");
            return HRESULT.E_INVALIDARG;
        }

        /// <summary>
        /// Reports per-field options to LogonUI.
        /// </summary>
        public override int GetFieldOptions(uint dwFieldID, out CREDENTIAL_PROVIDER_CREDENTIAL_FIELD_OPTIONS options)
        {
            switch (dwFieldID)
            {
                // Fields showing the reveal button for the masked value.
                case FieldId.Password:
                // Password, PIN and the two new-password inputs get a reveal button. NewPin and
                // ConfirmPin fall to the default and have none.
                case FieldId.Pin:
                case FieldId.NewPassword:
                case FieldId.ConfirmPassword:
                    options = CREDENTIAL_PROVIDER_CREDENTIAL_FIELD_OPTIONS.CPCFO_ENABLE_PASSWORD_REVEAL;
                    break;
                default:
                    options = CREDENTIAL_PROVIDER_CREDENTIAL_FIELD_OPTIONS.CPCFO_NONE;
                    break;
            }

            logger.Debug($"GetFieldOptions: dwFieldID={dwFieldID} options={options}");
            // Always S_OK, because unknown IDs simply get CPCFO_NONE.
            return HRESULT.S_OK;
        }

        public override int CommandLinkClicked(uint dwFieldID)
        {
            // One link changes meaning by state: Cancel while running, Cancel at password entry,
            // Retry after failure. In any other state the click is ignored.
            if (dwFieldID == FieldId.ActionLink)
            {
                // Cancel/retry link
                if (_fidoState == FidoAuthState.Running)
                {
                    logger.Info("CommandLinkClicked: authentication canceled");
                    // Calls the cancel action the controller registered, or wakes the PIN wait.
                    // FidoAuthThreadProc then reports Canceled if an abort exception reaches it
                    // while the state is still Running or WaitingForPin.
                    AbortCurrentOperation();
                }
                else if (_fidoState == FidoAuthState.SuccessNoCache && _unboundMode)
                {
                    logger.Info("CommandLinkClicked: canceled unbound input -> back to account ID input");
                    // An unbound tile cancels back to account entry, dropping the resolved account
                    // and any mode entered from it.
                    ResetUnboundState();
                    ShowUserNameInputField();
                }
                else if (_fidoState == FidoAuthState.SuccessNoCache
                    && !_passwordOnlyMode && !_registrationMode && !_unboundMode)
                {
                    logger.Info("CommandLinkClicked: canceled password input -> restart from authenticator touch");
                    // A normal tile drops the touch result and starts a fresh FIDO authentication
                    // on a new thread.
                    ResetState();
                    StartFidoAuthentication();
                }
                else if (_fidoState == FidoAuthState.Failed)
                {
                    if (_registrationMode)
                    {
                        // Retry with the already entered password if available, otherwise ask for the password again.
                        if (_enteredPassword != null)
                        {
                            logger.Info("CommandLinkClicked: retry registration mode (re-run with existing entered password)");
                            StartRegistrationFlow();
                        }
                        else
                        {
                            logger.Info("CommandLinkClicked: retry registration mode (from password re-entry)");
                            // After a verification failure, or an explicit clear, registration
                            // restarts at the password prompt.
                            _regPhase      = RegPhase.PasswordInput;
                            _fidoState     = FidoAuthState.SuccessNoCache;
                            _statusMessage = CpStrings.EnterPasswordToRegister;
                            ShowPasswordField();
                        }
                    }
                    else
                    {
                        logger.Info("CommandLinkClicked: retry");
                        // Retry in normal or unbound mode restarts FIDO for the same sid and
                        // account. When hmac-secret acquisition failed, _registrationMode was
                        // already cleared, so that retry also lands here.
                        ResetState();
                        StartFidoAuthentication();
                    }
                }
                // Link clicks always return S_OK, even when the current state ignores them.
                return HRESULT.S_OK;
            }
            else if (dwFieldID == FieldId.PinCancelLink)
            {
                // Cancel link: PIN entry or new PIN setting
                if (_fidoState == FidoAuthState.WaitingForPin)
                {
                    // Sets _pinAborted and pulses, so WaitForPin returns null to the FIDO library.
                    logger.Info("CommandLinkClicked: PIN canceled");
                    AbortPinWait();
                }
                else if (_fidoState == FidoAuthState.SettingPin)
                {
                    logger.Info("CommandLinkClicked: new PIN setup canceled");
                    // Sets _pinSetAborted and pulses, so WaitForNewPin throws Fido2AbortException
                    // on the FIDO thread.
                    AbortNewPinWait();
                }
                return HRESULT.S_OK;
            }
            else if (dwFieldID == FieldId.RecoveryLogonLink)
            {
                // "Log on with recovery code" link: switch from the error display to recovery code input
                if (_fidoState == FidoAuthState.Failed)
                {
                    logger.Info("CommandLinkClicked: transition to logon with recovery code");
                    // Saves the current failure text so it can be restored when leaving recovery.
                    EnterRecoveryInputMode();
                }
                return HRESULT.S_OK;
            }
            else if (dwFieldID == FieldId.BackToNormalAuthLink)
            {
                // Return from recovery code input to normal authentication
                if (_fidoState == FidoAuthState.RecoveryInput || _fidoState == FidoAuthState.RecoveryPasswordInput)
                {
                    logger.Info("CommandLinkClicked: canceled recovery code input -> back to normal authentication Failed display");
                    // Restores the saved failure text and discards any verified but unused
                    // recovery code id.
                    LeaveRecoveryInputMode();
                }
                return HRESULT.S_OK;
            }
            else if (dwFieldID == FieldId.BackToAccountLink)
            {
                // Unbound mode: return from authentication screen to account name entry screen
                if (_fidoState == FidoAuthState.Failed && _unboundMode)
                {
                    // Same reset as the Cancel link at unbound password entry.
                    logger.Info("CommandLinkClicked: back to account input");
                    ResetUnboundState();
                    ShowUserNameInputField();
                }
                return HRESULT.S_OK;
            }

            // Unknown link IDs are reported as not implemented.
            return HRESULT.E_NOTIMPL;
        }

        // ---- GetUserSid / GetSerialization ----

        public override int GetUserSid(out string sid)
        {
            // An unbound tile never binds to a user SID, even after resolution. Only _sid is
            // filled for controller calls.
            if (_unboundMode)
            {
                // Unbound mode always returns null (S_FALSE), even after the account has been resolved.
                sid = null;
                logger.Debug("GetUserSid: unbound mode -> S_FALSE (returns null consistently even if _sid is resolved)");
                return HRESULT.S_FALSE;
            }

            // DisguiseAsUserSelectable comes from the base. When set, the tile likewise reports no
            // SID.
            if (DisguiseAsUserSelectable)
            {
                sid = null;
                logger.Debug("GetUserSid: disguised as user-selectable (RDP synthesized NLA user) -> S_FALSE");
                return HRESULT.S_FALSE;
            }

            // Returns S_FALSE whenever _sid is null, otherwise S_OK with the SID.
            sid = _sid;
            var hr = _sid == null ? HRESULT.S_FALSE : HRESULT.S_OK;
            logger.Debug($"GetUserSid: sid={sid ?? "null"} hr={(hr == HRESULT.S_OK ? "S_OK" : "S_FALSE")}");
            return hr;
        }

        public override int GetSerialization(
            out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr,
            out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION  pcpcs,
            out string                                         ppszOptionalStatusText,
            out _CREDENTIAL_PROVIDER_STATUS_ICON               pcpsiOptionalStatusIcon)
        {
            // The branches below are ordered. Scenario and mode checks come first, then the submit
            // actions that are not logons, and only then actual serializations through the base.
            logger.Debug($"GetSerialization: state={_fidoState} cpus={Cpus}");

            // Pre-filled with this provider's GUID, so every early S_FALSE return still hands back
            // a valid out structure.
            pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION
            {
                clsidCredentialProvider = GetGUID()
            };

            // Password change request: delegate to base regardless of FIDO state.
            if (Cpus == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD)
            {
                // This is the auto-logon that ReportResult triggers after a successful change. The
                // base serializes it the same way, and the error flag is left alone.
                if (_passwordChangeAutoLogonTriggered)
                {
                    logger.Info("GetSerialization: delegating auto-logon after password change to base");
                    return base.GetSerialization(out pcpgsr, out pcpcs, out ppszOptionalStatusText, out pcpsiOptionalStatusIcon);
                }
                logger.Info("GetSerialization: delegating password change request to base");
                // Cleared before each new change attempt. ShowPasswordChangeFailure sets it again
                // if ReportResult reports a failure.
                _passwordChangeError = false;
                return base.GetSerialization(out pcpgsr, out pcpcs, out ppszOptionalStatusText, out pcpsiOptionalStatusIcon);
            }

            // The notice tile never produces a credential. Submit just leaves LogonUI waiting.
            if (_notRegisteredMode)
            {
                pcpgsr                  = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
                ppszOptionalStatusText  = null;
                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
                return HRESULT.S_FALSE;
            }

            // Unbound mode: account name (user name) submit → transition to FIDO authentication
            if (_unboundMode && _fidoState == FidoAuthState.UnboundUserNameInput)
            {
                // Submitting the account name resolves it and switches the mode. It never produces
                // a credential on this call.
                return HandleUnboundUserNameSubmit(out pcpgsr, out pcpcs, out ppszOptionalStatusText, out pcpsiOptionalStatusIcon);
            }

            // Entered PIN submit (during WaitingForPin)
            if (_fidoState == FidoAuthState.WaitingForPin)
            {
                // A PIN submit is not a logon. It only wakes the blocked FIDO thread and tells
                // LogonUI there is no credential yet.
                logger.Info("GetSerialization: PIN submit");
                lock (_pinInputLock)
                {
                    // _enteredPin has already been set in SetStringValue
                    _pinAborted = false;
                    // Clearing _pinAborted under the lock before PulseAll makes WaitForPin treat
                    // the wake-up as a submit, and it then reads _enteredPin.
                    System.Threading.Monitor.PulseAll(_pinInputLock);
                }
                pcpgsr                  = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
                ppszOptionalStatusText  = null;
                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
                return HRESULT.S_FALSE;
            }

            // New PIN input submit in SettingPin (ForcePinChange)
            if (_fidoState == FidoAuthState.SettingPin)
            {
                // Null inputs are treated as empty, so the checks below see strings.
                var newPin     = _enteredNewPin ?? string.Empty;
                var confirmPin = _enteredConfirmPin ?? string.Empty;
                // On an input error do not resume the waiting thread; show the error and let the user re-enter.
                string pinValidationError = null;
                // Checked in this order: blank, then mismatch, then length. For example, "" and
                // "1234" gives the blank message; "1234" and "1235" gives the mismatch message;
                // "123" and "123" gives the minimum-length message.
                if (newPin.Length == 0 || confirmPin.Length == 0)
                {
                    pinValidationError = CpStrings.EnterNewPinAndConfirm;   // Blank
                }
                else if (newPin != confirmPin)
                {
                    pinValidationError = CpStrings.NewPinMismatch;          // newPin ≠ confirmPin
                }
                else if (newPin.Length < 4)
                {
                    pinValidationError = CpStrings.PinMinLength;
                }
                // On any error the waiting thread stays blocked. Only the status changes, and the
                // user can type again.
                if (pinValidationError != null)
                {
                    logger.Info("GetSerialization: new PIN entry error (" + pinValidationError + "). Prompting for re-entry");
                    _pinSetError = true;
                    _statusMessage = pinValidationError;
                    // Only the status text is pushed. The PIN fields keep whatever the user typed.
                    UpdateStatusMessage();
                    pcpgsr                  = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
                    ppszOptionalStatusText  = null;
                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
                    return HRESULT.S_FALSE;
                }

                logger.Info("GetSerialization: new PIN submit (verification OK)");
                lock (_pinSetLock)
                {
                    // The validated value is written back under the lock, so WaitForNewPin reads
                    // exactly what passed the checks.
                    _enteredNewPin     = newPin;
                    // This flag, not the pulse itself, is what ends the while loop in
                    // WaitForNewPin.
                    _pinSetSubmitted   = true;
                    _pinSetAborted     = false;
                    System.Threading.Monitor.PulseAll(_pinSetLock);
                }
                pcpgsr                  = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
                ppszOptionalStatusText  = null;
                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
                return HRESULT.S_FALSE;
            }

            // Submit while FIDO is still working (or before it starts) does nothing. LogonUI keeps
            // waiting.
            if (_fidoState == FidoAuthState.Idle || _fidoState == FidoAuthState.Running)
            {
                logger.Debug("GetSerialization: waiting while authentication in progress");
                pcpgsr                  = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
                ppszOptionalStatusText  = null;
                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
                return HRESULT.S_FALSE;
            }

            // Submit on the failure screen does nothing. The user must use Retry or one of the
            // links.
            if (_fidoState == FidoAuthState.Failed)
            {
                logger.Info($"GetSerialization: authentication failed state ({_statusMessage})");
                pcpgsr                  = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
                ppszOptionalStatusText  = null;
                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
                return HRESULT.S_FALSE;
            }

            // Have a cached password -> automatic logon
            if (_fidoPassword != null)
            {
                // _fidoPassword is set only when FIDO authentication returned a cached password
                // (SuccessWithCache). The base reads it through GetInputPassword.
                logger.Info("GetSerialization: auto-logon with cached password");
                _currentPassword = _fidoPassword;
                // The base builds the actual logon serialization from GetInputAccountName,
                // GetAccountFullName and GetInputPassword.
                return base.GetSerialization(out pcpgsr, out pcpcs, out ppszOptionalStatusText, out pcpsiOptionalStatusIcon);
            }

            // Forced registration mode
            if (_registrationMode)
            {
                // After registration completion: log on with the verified password
                if (_regPhase == RegPhase.Completed && _verifiedPassword != null)
                {
                    logger.Info("GetSerialization: forced registration completed. Logging on with verified password");
                    _currentPassword = _verifiedPassword;
                    _verifiedPassword = null;
                    return base.GetSerialization(out pcpgsr, out pcpcs, out ppszOptionalStatusText, out pcpsiOptionalStatusIcon);
                }
                // Password submitted: start password verification and registration
                if (_regPhase == RegPhase.PasswordInput)
                {
                    // A null entry becomes empty, so a blank password can go through verification
                    // (see the blank-password rule in RegistrationThreadProc).
                    _enteredPassword = _enteredPassword ?? string.Empty;
                    // Verification and registration run on a background thread. This call returns
                    // at once with no credential.
                    StartRegistrationFlow();
                    pcpgsr                  = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
                    ppszOptionalStatusText  = null;
                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
                    return HRESULT.S_FALSE;
                }
                // Verifying, Registering, Failed, and Completed without a verified password all
                // just wait.
                pcpgsr                  = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
                ppszOptionalStatusText  = null;
                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
                return HRESULT.S_FALSE;
            }

            // Recovery code input mode: verify the recovery code, then ask for the password.
            if (_fidoState == FidoAuthState.RecoveryInput)
            {
                // An empty recovery code submit is ignored without any message.
                if (string.IsNullOrEmpty(_enteredPassword))
                {
                    pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
                    ppszOptionalStatusText = null;
                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
                    return HRESULT.S_FALSE;
                }

                // Only verify the code here; it is consumed after a successful logon (ReportResult).
                string matchedCodeId;
                try
                {
                    // VerifyRecoveryCodeOnly returns the id of the matching code, or throws. The
                    // code itself is not consumed here.
                    matchedCodeId = _controller.VerifyRecoveryCodeOnly(_sid, _enteredPassword);
                    // Held until ReportResult confirms a successful logon. LeaveRecoveryInputMode,
                    // ResetState or ResetUnboundState drop it earlier.
                    _pendingRecoveryCodeId = matchedCodeId;
                    // The code is cleared before switching screens, so it cannot be submitted as
                    // the Windows password.
                    _enteredPassword = null;
                    EnterRecoveryPasswordInputMode();
                    pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
                    ppszOptionalStatusText = null;
                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
                    return HRESULT.S_FALSE;
                }
                catch (Exception ex)
                {
                    logger.Warn("Recovery code verification failed", ex);
                    // The exception message itself becomes the status, with the generic text used
                    // only when Message is null.
                    _statusMessage = ex.Message ?? CpStrings.RecoveryLogonFailed;
                    _enteredPassword = null;
                    // Clear the input field and show the error.
                    ClearRecoveryInputAndShowError();
                    pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
                    ppszOptionalStatusText = null;
                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
                    return HRESULT.S_FALSE;
                }
            }
            // Recovery code verified: log on with the entered password.
            if (_fidoState == FidoAuthState.RecoveryPasswordInput)
            {
                // The password typed after a verified code goes straight to the base. Its success
                // is what consumes the code in ReportResult.
                _currentPassword = _enteredPassword ?? string.Empty;
                _enteredPassword = null;
                return base.GetSerialization(out pcpgsr, out pcpcs, out ppszOptionalStatusText, out pcpsiOptionalStatusIcon);
            }

            if (_fidoState == FidoAuthState.SuccessNoCache)
            {
                // Transfer the entered password
                logger.Info("GetSerialization: attempting logon with manual password");
                // Clears the earlier error mark before the new attempt. ReportResult sets it again
                // on failure.
                _passwordInputError = false;
                _enteredPassword    = _enteredPassword ?? string.Empty;
                // _enteredPassword is kept after this. ReportResult uses it to save the password
                // cache when the logon succeeds.
                _currentPassword    = _enteredPassword;
                return base.GetSerialization(out pcpgsr, out pcpcs, out ppszOptionalStatusText, out pcpsiOptionalStatusIcon);
            }

            // Reached by any state not matched above, for example PasswordChangeRequired outside
            // the change-password scenario, or SuccessWithCache without a cached password.
            logger.Warn($"GetSerialization: unknown state state={_fidoState}");
            pcpgsr                  = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
            ppszOptionalStatusText  = null;
            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
            return HRESULT.S_FALSE;
        }

        // ---- ReportResult ----

        public override int ReportResult(
            int    ntsStatus,
            int    ntsSubstatus,
            out string ppszOptionalStatusText,
            out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            // Logs the NTSTATUS pair in hex along with the scenario, before the base can change
            // it.
            logger.Info($"ReportResult: ntsStatus=0x{ntsStatus:X8}, ntsSubstatus=0x{ntsSubstatus:X8}, passwordOnly={_passwordOnlyMode}, cpusBefore={Cpus}");

            // The base runs first and may switch Cpus to CPUS_CHANGE_PASSWORD. That is why the
            // scenario check below reads Cpus afterwards.
            var result = base.ReportResult(ntsStatus, ntsSubstatus,
                out ppszOptionalStatusText, out pcpsiOptionalStatusIcon);

            // Password change scenario (checked after the base processing, which may switch the scenario)
            if (Cpus == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD)
            {
                // The first result in the change scenario only switches the tile to the change
                // screen. Later results belong to change attempts.
                if (_fidoState != FidoAuthState.PasswordChangeRequired)
                {
                    // Enter password change required state (STATUS_PASSWORD_EXPIRED or change required)
                    var passwordExpired = (ntsStatus == unchecked((int)0xC0000071)) || (ntsSubstatus == unchecked((int)0xC0000071));
                    logger.Info($"ReportResult: transition to password change required scenario (passwordExpired={passwordExpired})");
                    EnterPasswordChangeRequiredState(passwordExpired);
                }
                else if (ntsStatus != 0)
                {
                    logger.Warn($"ReportResult: password change failed (ntsStatus=0x{ntsStatus:X8})");
                    ShowPasswordChangeFailure(ntsStatus);
                }
                else if (!_passwordChangeAutoLogonTriggered)
                {
                    // Password change succeeded: log on automatically with the new password (once).
                    logger.Info("ReportResult: password change succeeded. Issuing auto-logon request");
                    // Rewrites or invalidates the FIDO password cache before the auto-logon, so
                    // the cache holds the new password.
                    SaveNewPasswordCacheAfterChange();
                    // Consume recovery code if password change used a recovery code (so the same code cannot be reused)
                    if (!string.IsNullOrEmpty(_pendingRecoveryCodeId))
                    {
                        // The id is cleared before the call. Even if the consume call throws, the
                        // same id is not tried again.
                        var codeId = _pendingRecoveryCodeId;
                        _pendingRecoveryCodeId = null;
                        logger.Info($"ReportResult: password change via recovery code succeeded. Consuming code. codeId={codeId}");
                        try { _controller.ConfirmRecoveryCodeUsed(_sid, codeId); }
                        catch (Exception ex) { logger.Warn($"ConfirmRecoveryCodeUsed after password change failed", ex); }
                    }
                    // Makes SetSelected keep answering auto-logon, and makes GetSerialization
                    // serialize the new password through the base.
                    _passwordChangeAutoLogonTriggered = true;
                    _pendingAutoSubmit = true;
                    // Makes LogonUI query the credentials again. SetSelected then sees
                    // _pendingAutoSubmit.
                    try   { _provider?.OnCredentialsProvided(); }
                    catch (Exception ex) { logger.Warn("OnCredentialsProvided failed", ex); }
                }
                else
                {
                    logger.Debug("ReportResult: auto-logon after password change completed or subsequent notification. Maintaining state.");
                }
                // The change scenario never reaches the event log writes or cache logic below.
                return result;
            }

            // Logon origin for the event log (local or remote client name)
            var fromClient = RemoteAccessInfoUtils.IsRemoteAccess
                ? (RemoteAccessInfoUtils.RemoteClientName ?? "remote")
                : "local";

            // One event per logon result: the password-only writer, the master key writer, or the
            // regular FIDO writer, chosen by mode and by the key used.
            if (_passwordOnlyMode)
                NorteRelEventLogger.WritePasswordLogonResult(
                    (uint)ntsStatus, (uint)ntsSubstatus, _accountName,
                    GetCurrentSessionId(), fromClient, _sid);
            else if (_isMasterKey)
                NorteRelEventLogger.WriteMasterKeyLogonResult(
                    (uint)ntsStatus, (uint)ntsSubstatus, _accountName,
                    GetCurrentSessionId(), _authenticatorName, _authDeviceKey,
                    fromClient, _sid);
            else
                NorteRelEventLogger.WriteLogonResult(
                    (uint)ntsStatus, (uint)ntsSubstatus, _accountName,
                    GetCurrentSessionId(), _authenticatorName, _authDeviceKey,
                    fromClient, _sid);

            // Save the manually entered password to the cache after a successful FIDO logon.
            if (!_passwordOnlyMode
                && ntsStatus == 0 && ntsSubstatus == 0
                && _fidoState == FidoAuthState.SuccessNoCache
                && _enteredPassword != null)
            {
                // A master key login caches through its own store, and only when the
                // authentication result allowed it.
                if (_isMasterKey)
                {
                    if (_masterKeyCacheEnabled)
                    {
                        logger.Info("ReportResult: master key logon succeeded. Saving password to master key cache");
                        _controller.ExecuteRegistrationForMaster(_sid, _enteredPassword, _lastCredentialId, _lastHmacSecret, _lastAaguid, _lastUserVerified);
                    }
                    else
                    {
                        logger.Info("ReportResult: master key logon succeeded. Not saving cache due to require-password-every-time setting");
                    }
                }
                else
                {
                    logger.Info("ReportResult: logon succeeded. Saving password to cache");
                    // Binds the typed password to the credential id, hmac-secret, AAGUID and
                    // user-verified flag saved by the FIDO thread.
                    _controller.ExecuteRegistration(_sid, _enteredPassword, _lastCredentialId, _lastHmacSecret, _lastAaguid, _lastUserVerified);
                }
            }
            else if (ntsStatus != 0)
            {
                logger.Warn($"ReportResult: logon failed (ntsStatus=0x{ntsStatus:X8}, ntsSubstatus=0x{ntsSubstatus:X8})");

                string failureText;
                try
                {
                    // Maps the NTSTATUS pair to display text. If the mapping throws, the plain
                    // password prompt is used instead.
                    failureText = Properties.CpFailureText.ForNtStatus((uint)ntsStatus, (uint)ntsSubstatus);
                }
                catch (Exception ex)
                {
                    logger.Warn("ReportResult: failed to resolve error message", ex);
                    failureText = CpStrings.EnterPassword;
                }

                // A rejected cached password is dropped and the tile switches to manual entry. The
                // next successful manual logon then writes a new cache through the branch above.
                if (_fidoState == FidoAuthState.SuccessWithCache)
                {
                    // The cached password was rejected: discard it and switch to manual password entry.
                    logger.Info("ReportResult: cached password was rejected. Switching to manual entry and prompting for re-cache.");
                    _statusMessage      = failureText;
                    _fidoPassword       = null;
                    _currentPassword    = null;
                    _pendingAutoSubmit  = false;
                    _passwordInputError = true;
                    _fidoState          = FidoAuthState.SuccessNoCache;
                    ShowPasswordField();
                }
                else if (_passwordOnlyMode || _fidoState == FidoAuthState.SuccessNoCache)
                {
                    // Manual entry: show the failure and clear the password input.
                    _statusMessage = failureText;
                    _passwordInputError = true;
                    _enteredPassword = null;
                    _currentPassword = null;
                    try
                    {
                        // Pushed directly because the state does not change, so no Show* helper
                        // applies.
                        var credEvents = base.Events;
                        if (credEvents is ICredentialProviderCredentialEvents2 cpce2)
                        {
                            // Batched so the error text, its visibility and the cleared, refocused
                            // password change together.
                            cpce2.BeginFieldUpdates();
                            credEvents.SetFieldString(this, FieldId.Status, _statusMessage);
                            credEvents.SetFieldState(this, FieldId.Status,
                                _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                            credEvents.SetFieldString(this, FieldId.Password, string.Empty);
                            credEvents.SetFieldInteractiveState(this, FieldId.Password,
                                _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED);
                            cpce2.EndFieldUpdates();
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Warn("ReportResult: Status push failed", ex);
                    }
                }
            }

            // Consume the recovery code after a successful logon with it.
            if (ntsStatus == 0 && ntsSubstatus == 0
                && _fidoState == FidoAuthState.RecoveryPasswordInput
                && !string.IsNullOrEmpty(_pendingRecoveryCodeId))
            {
                var cid = _pendingRecoveryCodeId;
                _pendingRecoveryCodeId = null;
                logger.Info($"ReportResult: logon via recovery code succeeded. Consuming code. codeId={cid}");
                // The id is cleared before the call, so a second ReportResult does not repeat it.
                _controller.ConfirmRecoveryCodeUsed(_sid, cid);
            }

            // The return value always comes from the base.
            return result;
        }

        private static int GetCurrentSessionId()
        {
            // Session id of the hosting process, used in event log entries. It is -1 if it cannot
            // be read.
            try { return Process.GetCurrentProcess().SessionId; }
            catch { return -1; }
        }

        // ---- Forced registration flow ----

        /// <summary>
        /// Verifies the entered password and then registers a FIDO credential on a background thread.
        /// </summary>
        private void StartRegistrationFlow()
        {
            // Runs on the LogonUI thread. It only sets state and spawns the worker.
            logger.Info($"StartRegistrationFlow: starting (account={_accountName})");
            _passwordInputError = false;
            // Cleared so a later failure shows the right links.
            _failedByCancel     = false;

            // Set before the thread starts. GetSerialization then hits its Idle/Running wait
            // branch rather than the registration branch, and a second submit cannot start a
            // second worker.
            _regPhase      = RegPhase.Verifying;
            _fidoState     = FidoAuthState.Running;
            _statusMessage = CpStrings.VerifyingPassword;
            ShowAuthenticatingState();

            // Captured now, so later edits of _enteredPassword do not affect this attempt.
            var passwordToVerify = _enteredPassword;
            // Fresh PIN callbacks bound to this tile. The library's PIN and new-PIN requests
            // become WaitForPin and WaitForNewPin calls.
            var pinParam = new PinParameter { PinReturner = new StandaloneCpPinReturner(this) };
            var pinSettingProvider = new StandaloneCpPinSettingProvider(this);

            // A background thread does not block process exit. _regThread keeps only the latest
            // worker; it is not joined anywhere here.
            _regThread = new Thread(() => RegistrationThreadProc(passwordToVerify, pinParam, pinSettingProvider))
            {
                IsBackground = true
            };
            _regThread.Start();
        }

        private void RegistrationThreadProc(
            string password,
            PinParameter pinParam,
            StandaloneCpPinSettingProvider pinSettingProvider)
        {
            // Every outcome ends in a state change: back to PasswordInput, Failed, or Completed
            // with auto-logon.
            try
            {
                // Password verification
                var verify = WindowsPasswordVerifier.Verify(_accountName, password);

                // Three failures still continue to registration, because they prove the password
                // is right or acceptable. Any other failure sends the user back to the password
                // prompt.
                if (!verify.Success)
                {
                    // Used for the log text and the event reason below.
                    var entry = NtStatusMessages.Resolve(verify.MappedNtStatus);

                    // Blank password rejected with STATUS_ACCOUNT_RESTRICTION (LimitBlankPasswordUse): continue registration.
                    if (string.IsNullOrEmpty(password) && verify.MappedNtStatus == 0xC000006Eu)
                    {
                        logger.Info("Password verification returned STATUS_ACCOUNT_RESTRICTION but password is blank. Treating as console-only due to LimitBlankPasswordUse and continuing FIDO registration.");
                    }
                    // Correct password that must be changed or has expired: continue registration.
                    else if (verify.MappedNtStatus == 0xC0000224u || verify.MappedNtStatus == 0xC0000071u)
                    {
                        logger.Info($"Password verification requires change/expired but password is correct. Continuing FIDO registration. NtStatus={entry.Symbol}");
                    }
                    else
                    {
                        logger.Warn($"Password verification failed: {entry.Symbol} (Win32={verify.Win32Error})");

                        // A verification failure is recorded in the event log with the resolved
                        // symbol and the logon origin.
                        NorteRelEventLogger.WriteCpFidoRegistrationFailure(
                            _accountName, GetCurrentSessionId(), $"password verification failed ({entry.Symbol})",
                            RemoteAccessInfoUtils.IsRemoteAccess ? (RemoteAccessInfoUtils.RemoteClientName ?? "remote") : "local", _sid);

                        // Back to password input with the error message.
                        _enteredPassword    = null;
                        // The status text comes from the mapped NTSTATUS, with substatus 0.
                        // ShowPasswordField shows it because _passwordInputError is set.
                        _statusMessage      = Properties.CpFailureText.ForNtStatus(verify.MappedNtStatus, 0);
                        _regPhase           = RegPhase.PasswordInput;
                        _fidoState          = FidoAuthState.SuccessNoCache;
                        _passwordInputError = true;
                        ShowPasswordField();
                        return;
                    }
                }

                // Only now is the authenticator involved. Status and Cancel link are pushed for
                // the touch.
                _regPhase      = RegPhase.Registering;
                _statusMessage = CpStrings.ConnectFidoKey;
                ShowAuthenticatingState();

                // Status messages from the library are pushed live. The library's cancel callback
                // is stored so AbortCurrentOperation and the Cancel link can stop the ceremony.
                var reg = _controller.ExecuteFidoRegistration(
                    _sid,
                    _accountName,
                    pinParam,
                    pinSettingProvider,
                    msg => { _statusMessage = msg; UpdateStatusMessage(); },
                    cancelAction => _cancelAction = cancelAction,
                    _logonUiHwnd);

                // Save authenticator type
                _authenticatorName = reg.AuthenticatorName;
                _authDeviceKey     = reg.DeviceKey;

                // Save credential information for caching the password after logon
                _lastCredentialId = reg.CredentialId;
                _lastAaguid       = reg.Aaguid;
                // The user-verified flag stored for the cache is taken from hmac-secret
                // eligibility, as the code stands.
                _lastUserVerified = reg.HmacSecretEligible;

                // If hmac-secret is supported, acquire it with an assertion of the new credential.
                byte[] hmacSecret = null;
                // When the new credential supports hmac-secret, a follow-up assertion obtains the
                // secret the password cache needs.
                if (reg.HmacSecretEligible)
                {
                    // Reuse the PIN entered during registration without prompting again.
                    try
                    {
                        // Makes the next WaitForPin return the PIN captured during registration,
                        // provided one was captured.
                        _reusePinWithoutPrompt = true;
                        hmacSecret = _controller.AcquireHmacSecret(
                            _sid,
                            reg.CredentialId,
                            pinParam,
                            _logonUiHwnd,   // LogonUI hwnd
                            msg => { _statusMessage = msg; UpdateStatusMessage(); },
                            cancelAction => _cancelAction = cancelAction);
                    }
                    finally
                    {
                        // The finally clears the reuse flag and the held PIN whether acquisition
                        // succeeded or threw, so the PIN does not outlive this step.
                        _reusePinWithoutPrompt = false;
                        _reusablePin = null;
                    }
                    // Without the secret the password is not logged on. Clearing _registrationMode
                    // makes Retry in CommandLinkClicked run normal FIDO authentication against the
                    // new credential.
                    if (hmacSecret == null)
                    {
                        // Do not complete the logon; a retry runs normal authentication.
                        logger.Info("hmac-secret acquisition failed after registration; not completing logon and not falling back to type3. Retry will authenticate.");
                        _lastHmacSecret = null;
                        _registrationMode = false;
                        _statusMessage = CpStrings.LogonNotCompletedAuthenticateAgain;
                        _regPhase = RegPhase.Failed;
                        // Marked as cancel-like, so an unbound tile also shows the back-to-account
                        // link.
                        _failedByCancel = true;
                        _fidoState = FidoAuthState.Failed;
                        ShowFailedState();
                        return;
                    }
                }
                _lastHmacSecret = hmacSecret;
                logger.Info("FIDO registration succeeded. Requesting auto-logon");

                // Kept for the single GetSerialization that finishes logon in the Completed phase.
                _verifiedPassword = password;
                _regPhase         = RegPhase.Completed;
                _fidoState        = FidoAuthState.SuccessNoCache;
                // Together with OnCredentialsProvided this leads LogonUI to SetSelected, which
                // requests auto-logon. GetSerialization then takes the Completed branch.
                _pendingAutoSubmit = true;
                _provider?.OnCredentialsProvided();
            }
            catch (Norterel.Fido2.Fido2AbortException)
            {
                // Both user cancel and PIN setup cancel (WaitForNewPin throws) arrive here.
                logger.Info("FIDO registration canceled");
                _statusMessage    = CpStrings.Canceled;
                _regPhase         = RegPhase.Failed;
                _failedByCancel   = true;
                _fidoState        = FidoAuthState.Failed;
                ShowFailedState();
            }
            catch (Exception ex)
            {
                logger.Warn($"FIDO registration failed: {ex.Message}");
                // The first line of the message is shown, capped at 120 characters, or the generic
                // failure text if the message is empty.
                _statusMessage  = SummarizeException(ex, CpStrings.FidoRegistrationFailed);
                _regPhase       = RegPhase.Failed;
                _failedByCancel = false;
                _fidoState      = FidoAuthState.Failed;
                ShowFailedState();
            }
        }

        // ---- FIDO authentication management ----

        private void StartFidoAuthentication()
        {
            // Called on the LogonUI thread from SetSelected, Retry, Cancel at password entry, or
            // unbound account resolution.
            logger.Info($"StartFidoAuthentication: starting (accountName={_accountName}, sid={_sid})");
            _fidoState      = FidoAuthState.Running;
            _statusMessage  = CpStrings.ConnectFidoKey;
            // Cleared before the thread starts. An abort that arrives before the library registers
            // its cancel callback then falls back to AbortPinWait.
            _cancelAction   = null;
            _failedByCancel = false;

            // Pushed from this thread before the worker starts, so the touch prompt appears right
            // away.
            ShowAuthenticatingState();

            // A fresh PIN returner per attempt ties the library's PIN requests to this tile.
            var pinParam = new PinParameter { PinReturner = new StandaloneCpPinReturner(this) };

            // The thread is not stored. Cancellation goes through _cancelAction or the PIN wait
            // flags instead.
            new Thread(() => FidoAuthThreadProc(pinParam))
            {
                IsBackground = true
            }.Start();
        }

        private void FidoAuthThreadProc(PinParameter pinParam)
        {
            try
            {
                // Blocks until the authenticator answers, is cancelled, or fails. PIN requests
                // come back through WaitForPin on this same thread.
                var result = _controller.ExecuteAuthentication(
                    _sid,
                    _accountName,
                    pinParam,
                    msg => { _statusMessage = msg; UpdateStatusMessage(); },
                    cancelAction => _cancelAction = cancelAction,
                    _logonUiHwnd);

                // Save authenticator type and credential information
                _authenticatorName   = result.AuthenticatorName;
                _authDeviceKey       = result.DeviceKey;
                _lastCredentialId    = result.CredentialId;
                _lastHmacSecret      = result.HmacSecret;
                _lastAaguid          = result.Aaguid;
                _lastUserVerified    = result.UserVerified;
                _isMasterKey         = result.IsMasterKey;
                // Decides later whether a master key login may write the password cache.
                _masterKeyCacheEnabled = result.AllowMasterKeyPasswordCache;

                // After UnAdvise the tile has no events object to update, so the result is kept
                // but nothing is shown.
                if (_tearingDown)
                {
                    logger.Info("FidoAuthThreadProc: skipping post-authentication UI update due to teardown in progress");
                    return;
                }

                if (result.Password != null)
                {
                    // Cache exists → automatic submit on LogonUI SetSelected
                    logger.Info("FIDO authentication succeeded: cached password present");
                    // The decrypted cached password is held until GetSerialization hands it to the
                    // base. A rejection in ReportResult clears it.
                    _fidoPassword = result.Password;
                    _fidoState    = FidoAuthState.SuccessWithCache;
                    _pendingAutoSubmit = true;
                    // Makes LogonUI requery. SetSelected answers with auto-logon, and
                    // GetSerialization then serializes _fidoPassword.
                    _provider?.OnCredentialsProvided();
                }
                else
                {
                    // No cache → manual password entry
                    logger.Info("FIDO authentication succeeded: no cached password");
                    // The touch succeeded but no password is stored, so the user types it.
                    // ReportResult caches it after a successful logon.
                    _fidoState = FidoAuthState.SuccessNoCache;
                    ShowPasswordField();
                }
            }
            catch (Norterel.Fido2.Fido2AbortException)
            {
                // Acts only if the tile is still in the running states. For example, when
                // SetDeselected aborts and then ResetState sets Idle, the later abort exception
                // leaves the reset tile alone.
                if (!_tearingDown && (_fidoState == FidoAuthState.Running || _fidoState == FidoAuthState.WaitingForPin))
                {
                    logger.Info("FIDO authentication canceled");
                    _statusMessage  = CpStrings.Canceled;
                    _failedByCancel = true;
                    _fidoState      = FidoAuthState.Failed;
                    ShowFailedState();
                }
            }
            catch (Exception ex)
            {
                // Same guard for real errors, so a failure that arrives after teardown or reset
                // does not overwrite the tile.
                if (!_tearingDown && (_fidoState == FidoAuthState.Running || _fidoState == FidoAuthState.WaitingForPin))
                {
                    logger.Warn($"FIDO authentication failed: {ex.Message}");
                    _statusMessage = SummarizeException(ex, CpStrings.FidoAuthFailed);
                    _failedByCancel   = false;
                    _fidoState        = FidoAuthState.Failed;
                    ShowFailedState();
                }
            }
        }

        /// <summary>
        /// Shortens an exception message for the tile display: first line only, at most 120 characters.
        /// Returns the fallback if the message is empty.
        /// </summary>
        private static string SummarizeException(Exception ex, string fallback)
        {
            // A null exception or a blank message gives the fallback.
            var msg = ex?.Message;
            if (string.IsNullOrWhiteSpace(msg)) return fallback;
            // Cut after the first line
            int nl = msg.IndexOfAny(new[] { '\r', '\n' });
            // Only a line break after the first character truncates. A message that starts with a
            // break is only trimmed below.
            if (nl > 0) msg = msg.Substring(0, nl);
            msg = msg.Trim();
            if (string.IsNullOrEmpty(msg)) return fallback;
            // If it is too long, stop it at 120 chars
            if (msg.Length > 120) msg = msg.Substring(0, 119) + "…";
            return msg;
        }

        // ---- Called from PinReturner ----

        internal string WaitForPin()
        {
            // Runs on the FIDO thread, through StandaloneCpPinReturner.GetPin, and blocks it until
            // the user submits or cancels.
            logger.Info("WaitForPin: starting to wait for PIN entry");

            // Do not start PIN entry after UnAdvise (tile teardown)
            if (_tearingDown)
            {
                logger.Info("WaitForPin: aborting without starting PIN entry due to teardown in progress");
                return null;
            }

            // During forced registration, reuse the PIN entered for registration for the following assertion.
            if (_reusePinWithoutPrompt && _reusablePin != null)
            {
                _reusePinWithoutPrompt = false;
                _fidoState = FidoAuthState.Running;
                _statusMessage = CpStrings.TouchFidoKeyAgain;
                logger.Info("WaitForPin: reusing the PIN entered during registration (no re-prompt).");
                ShowTouchWaiting();
                return _reusablePin;
            }

            // The entered value and abort flag are reset under the lock before the prompt, so an
            // earlier submit or cancel cannot leak into this wait.
            lock (_pinInputLock)
            {
                _enteredPin = string.Empty;
                _pinAborted = false;
            }

            // The state is set before the field is shown. GetSerialization and the cancel link
            // recognise the PIN screen by WaitingForPin.
            _fidoState = FidoAuthState.WaitingForPin;
            ShowPinField();

            // Wait until PIN entry or cancellation
            lock (_pinInputLock)
            {
                // Wait releases the lock while blocked and retakes it on wake. PulseAll comes from
                // GetSerialization (submit) or AbortPinWait (cancel or teardown).
                System.Threading.Monitor.Wait(_pinInputLock);
            }

            // The abort flag decides the outcome. Null tells the library the PIN request was
            // cancelled.
            if (_pinAborted)
            {
                logger.Info("WaitForPin: PIN entry was canceled");
                return null;
            }

            var pin = _enteredPin;
            // The field is cleared so the PIN is not left in _enteredPin.
            _enteredPin = null;
            // Store _reusablePin in case hmac-secret acquisition needs the PIN again
            _reusablePin = pin;

            // Back to Running with the touch prompt, so the status and Cancel link replace the PIN
            // field.
            _fidoState     = FidoAuthState.Running;
            _statusMessage = CpStrings.TouchFidoKey;
            logger.Info("WaitForPin: PIN received. Transitioning to touch waiting screen");
            ShowTouchWaiting();

            return pin;
        }

        private void AbortPinWait()
        {
            // Also reached from StandaloneCpPinReturner.Abort and from AbortCurrentOperation when
            // no cancel callback is registered.
            lock (_pinInputLock)
            {
                // Set under the lock before pulsing, so the woken WaitForPin reads it.
                _pinAborted = true;
                System.Threading.Monitor.PulseAll(_pinInputLock);
            }
        }

        // ---- Called from PinSettingProvider (new PIN configuration in ForcePinChange scenario) ----

        /// <summary>
        /// Shows the new PIN / confirm PIN inputs and blocks the calling thread until the new PIN is submitted.
        /// Throws Fido2AbortException if canceled.
        /// </summary>
        internal PinSettingParameter WaitForNewPin(bool needOldPin)
        {
            // needOldPin is only logged. The returned parameter never carries a current PIN.
            logger.Info($"WaitForNewPin: starting to wait for new PIN entry (needOldPin={needOldPin})");

            // Inputs and both flags are reset under the lock, so a stale submit or abort from an
            // earlier prompt cannot end this wait.
            lock (_pinSetLock)
            {
                _enteredNewPin     = string.Empty;
                _enteredConfirmPin = string.Empty;
                _pinSetAborted     = false;
                _pinSetSubmitted   = false;
            }

            _pinSetError   = false;
            _statusMessage = CpStrings.SetNewPinOnAuthenticator;
            // SettingPin makes GetFieldState, GetStringValue and GetSerialization switch to the
            // new-PIN screen and its validation.
            _fidoState     = FidoAuthState.SettingPin;
            ShowSetPinField();

            // Wait until new PIN submit or cancel
            lock (_pinSetLock)
            {
                // The loop waits until one flag is set, so a PulseAll for some other reason does
                // not return an unvalidated PIN.
                while (!_pinSetSubmitted && !_pinSetAborted)
                {
                    System.Threading.Monitor.Wait(_pinSetLock);
                }
                if (_pinSetAborted)
                {
                    logger.Info("WaitForNewPin: new PIN entry was canceled");
                    // Thrown on the FIDO thread. It reaches the thread's Fido2AbortException
                    // handler, which shows Canceled.
                    throw new Norterel.Fido2.Fido2AbortException("SetPin input aborted.");
                }
            }

            // Already validated and copied under the lock in GetSerialization.
            var newPin = _enteredNewPin;
            // Back to Running with the touch prompt, while the library sets the PIN on the
            // authenticator.
            _fidoState     = FidoAuthState.Running;
            _statusMessage = CpStrings.SettingPinTouchKey;
            logger.Info("WaitForNewPin: new PIN received. Proceeding to SetPin");
            ShowTouchWaiting();

            // The confirmation has already been checked in GetSerialization.
            return new PinSettingParameter
            {
                NewPin     = newPin,
                CurrentPin = null
            };
        }

        private void AbortNewPinWait()
        {
            // Also called first by every AbortCurrentOperation. It sets the flag even when nobody
            // waits, and WaitForNewPin resets it at its next start.
            lock (_pinSetLock)
            {
                _pinSetAborted = true;
                System.Threading.Monitor.PulseAll(_pinSetLock);
            }
        }

        private void ShowSetPinField()
        {
            logger.Debug("ShowSetPinField: showing new PIN input field");
            try
            {
                // Each Show* helper follows one pattern. It places the submit button, then batches
                // the field changes between BeginFieldUpdates and EndFieldUpdates. Without
                // ICredentialProviderCredentialEvents2 it only notifies the provider.
                var credEvents = base.Events;
                if (credEvents is ICredentialProviderCredentialEvents2 cpce2)
                {
                    // Place the submit button next to the confirm PIN input
                    try { cpce2.SetFieldSubmitButton(this, FieldId.Submit, FieldId.ConfirmPin); }
                    catch (Exception ex) { logger.Warn("SetFieldSubmitButton(ConfirmPin) failed", ex); }

                    cpce2.BeginFieldUpdates();
                    // Hides the inputs of the screen that was active before (touch prompt or
                    // password).
                    credEvents.SetFieldState(this, FieldId.ActionLink, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.Password, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldString(this, FieldId.Status, _statusMessage);
                    credEvents.SetFieldState(this, FieldId.Status, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    credEvents.SetFieldString(this, FieldId.NewPin, string.Empty);
                    credEvents.SetFieldString(this, FieldId.ConfirmPin, string.Empty);
                    credEvents.SetFieldState(this, FieldId.NewPin, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    credEvents.SetFieldState(this, FieldId.ConfirmPin, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    credEvents.SetFieldState(this, FieldId.Submit, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    credEvents.SetFieldState(this, FieldId.PinCancelLink, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    // Focus goes to the first new-PIN box, matching GetFieldState for SettingPin.
                    credEvents.SetFieldInteractiveState(this, FieldId.NewPin,
                        _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED);
                    cpce2.EndFieldUpdates();
                }
                else
                {
                    // Without the batched events interface no field is pushed. The provider is
                    // told to requery, and GetFieldState then reports the new state.
                    _provider?.OnCredentialsProvided();
                }
            }
            catch (Exception ex)
            {
                // UI push failures are logged and never reach the FIDO thread.
                logger.Warn("ShowSetPinField failed", ex);
            }
        }

        private void AbortCurrentOperation()
        {
            // Any new-PIN wait is always released first, so a thread blocked in WaitForNewPin
            // wakes with an abort.
            AbortNewPinWait();

            // Copied to a local because the FIDO thread may replace _cancelAction at any time.
            var cancel = _cancelAction;
            // A registered cancel callback stops the whole library operation. Only without one
            // does the PIN wait alone get aborted.
            if (cancel != null)
            {
                // Abort the whole running FIDO operation
                try   { cancel(); }
                catch (Exception ex) { logger.Warn("cancelAction failed", ex); }
            }
            else
            {
                // Otherwise abort only the PIN input wait
                AbortPinWait();
            }
        }

        /// <summary>
        /// Called from WaitForPin on the FIDO thread just before it blocks.
        /// </summary>
        private void ShowPinField()
        {
            logger.Debug("ShowPinField: showing PIN input field");
            try
            {
                var credEvents = base.Events;
                if (credEvents is ICredentialProviderCredentialEvents2 cpce2)
                {
                    // Place the submit button next to the PIN input
                    try { cpce2.SetFieldSubmitButton(this, FieldId.Submit, FieldId.Pin); }
                    catch (Exception ex) { logger.Warn("SetFieldSubmitButton(Pin) failed", ex); }

                    cpce2.BeginFieldUpdates();

                    // Status and action link are hidden. PinCancelLink is the way out during PIN
                    // entry.
                    credEvents.SetFieldState(this, FieldId.Status, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.ActionLink, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.NewPin, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.ConfirmPin, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldString(this, FieldId.PinLabel, CpStrings.EnterFidoKeyPin);
                    credEvents.SetFieldString(this, FieldId.Pin, string.Empty);
                    credEvents.SetFieldState(this, FieldId.PinLabel, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    credEvents.SetFieldState(this, FieldId.Pin, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    credEvents.SetFieldState(this, FieldId.PinCancelLink, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    credEvents.SetFieldState(this, FieldId.Submit, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    // Focus on the PIN box, so typing starts at once.
                    credEvents.SetFieldInteractiveState(this, FieldId.Pin,
                        _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED);

                    cpce2.EndFieldUpdates();
                }
                else
                {
                    _provider?.OnCredentialsProvided();
                }
            }
            catch (Exception ex)
            {
                logger.Warn("ShowPinField failed", ex);
            }
        }

        /// <summary>
        /// Shown after a PIN or new PIN is accepted, while the library waits for the touch.
        /// </summary>
        private void ShowTouchWaiting()
        {
            logger.Debug($"ShowTouchWaiting: switching to touch waiting screen ({_statusMessage})");
            try
            {
                var credEvents = base.Events;
                if (credEvents is ICredentialProviderCredentialEvents2 cpce2)
                {
                    cpce2.BeginFieldUpdates();
                    credEvents.SetFieldState(this, FieldId.PinLabel, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.Pin, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.PinCancelLink, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.Submit, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.NewPin, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.ConfirmPin, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldString(this, FieldId.Status, _statusMessage);
                    // The action link is relabelled Cancel, because it may have read Retry after
                    // an earlier failure.
                    credEvents.SetFieldString(this, FieldId.ActionLink, CpStrings.Cancel);
                    credEvents.SetFieldState(this, FieldId.Status, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    credEvents.SetFieldState(this, FieldId.ActionLink, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    cpce2.EndFieldUpdates();
                }
                else
                {
                    _provider?.OnCredentialsProvided();
                }
            }
            catch (Exception ex)
            {
                logger.Warn("ShowTouchWaiting failed", ex);
            }
        }

        /// <summary>
        /// Used by password-only mode, forced registration input, manual entry after a touch, and
        /// error recovery in ReportResult and RegistrationThreadProc.
        /// </summary>
        private void ShowPasswordField()
        {
            logger.Debug($"ShowPasswordField: showing password input field (passwordInputError={_passwordInputError})");
            try
            {
                var credEvents = base.Events;
                if (credEvents is ICredentialProviderCredentialEvents2 cpce2)
                {
                    // Place the submit button next to the password input
                    try { cpce2.SetFieldSubmitButton(this, FieldId.Submit, FieldId.Password); }
                    catch (Exception ex) { logger.Warn("SetFieldSubmitButton(Password) failed", ex); }

                    cpce2.BeginFieldUpdates();

                    // The status line appears only after an error. On the first prompt it stays
                    // hidden.
                    if (_passwordInputError)
                    {
                        credEvents.SetFieldString(this, FieldId.Status, _statusMessage);
                        credEvents.SetFieldState(this, FieldId.Status,
                            _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    }
                    else
                    {
                        credEvents.SetFieldState(this, FieldId.Status, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    }

                    // Cancel link during manual password input (unbound or normal FIDO mode).
                    // Password mode/registration mode have their own screens, so hide the link there.
                    if (_fidoState == FidoAuthState.SuccessNoCache && (_unboundMode || (!_passwordOnlyMode && !_registrationMode)))
                    {
                        credEvents.SetFieldString(this, FieldId.ActionLink, CpStrings.Cancel);
                        credEvents.SetFieldState(this, FieldId.ActionLink,
                            _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    }
                    else
                    {
                        credEvents.SetFieldState(this, FieldId.ActionLink,
                            _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    }

                    // Hides the leftovers from unbound account entry.
                    credEvents.SetFieldState(this, FieldId.SignInTo, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.BackToAccountLink, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    // The field is pushed empty each time, so a rejected password is not kept on
                    // screen.
                    credEvents.SetFieldString(this, FieldId.Password, string.Empty);
                    credEvents.SetFieldState(this, FieldId.Password,
                        _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    credEvents.SetFieldState(this, FieldId.Submit,
                        _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    credEvents.SetFieldInteractiveState(this, FieldId.Password,
                        _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED);

                    cpce2.EndFieldUpdates();
                }
                else
                {
                    _provider?.OnCredentialsProvided();
                }
            }
            catch (Exception ex)
            {
                logger.Warn("ShowPasswordField failed", ex);
            }
        }

        /// <summary>
        /// Called from the worker threads on failure, and from LeaveRecoveryInputMode.
        /// </summary>
        private void ShowFailedState()
        {
            logger.Debug($"ShowFailedState: showing error ({_statusMessage})");
            try
            {
                var credEvents = base.Events;
                if (credEvents is ICredentialProviderCredentialEvents2 cpce2)
                {
                    cpce2.BeginFieldUpdates();
                    credEvents.SetFieldState(this, FieldId.PinLabel, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.Pin, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.PinCancelLink, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.Password, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.Submit, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.NewPin, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.ConfirmPin, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.BackToNormalAuthLink, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    // The status carries the failure or Canceled text set by the caller.
                    credEvents.SetFieldString(this, FieldId.Status, _statusMessage);
                    // The action link turns into Retry. CommandLinkClicked treats it that way
                    // because _fidoState is Failed.
                    credEvents.SetFieldString(this, FieldId.ActionLink, CpStrings.Retry);
                    credEvents.SetFieldState(this, FieldId.Status, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    credEvents.SetFieldState(this, FieldId.ActionLink, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    // Recovery code logon is offered only in normal and unbound FIDO flows,
                    // matching GetFieldState.
                    if (!_passwordOnlyMode && !_registrationMode)
                    {
                        // Recovery code logon link
                        credEvents.SetFieldState(this, FieldId.RecoveryLogonLink,
                            _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    }
                    else
                    {
                        credEvents.SetFieldState(this, FieldId.RecoveryLogonLink,
                            _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    }
                    // "Back to account input": only in unbound mode after a cancel
                    credEvents.SetFieldState(this, FieldId.BackToAccountLink,
                        (_failedByCancel && _unboundMode)
                            ? _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE
                            : _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    cpce2.EndFieldUpdates();
                }
                else
                {
                    _provider?.OnCredentialsProvided();
                }
            }
            catch (Exception ex)
            {
                logger.Warn("ShowFailedState failed", ex);
            }
        }

        /// <summary>
        /// Called only from ReportResult when the change-password scenario first appears.
        /// </summary>
        private void EnterPasswordChangeRequiredState(bool passwordExpired)
        {
            // This state wins over every other GetFieldState rule, and SetSelected keeps it on
            // reselection.
            _fidoState = FidoAuthState.PasswordChangeRequired;
            _statusMessage = passwordExpired
                ? CpStrings.PasswordExpiredEnterNew
                : CpStrings.PasswordChangeRequiredEnterNew;
            _enteredNewPassword     = null;
            _enteredConfirmPassword = null;
            _passwordChangeError    = false;
            // Clears earlier auto-logon flags so the old password is never auto-submitted while
            // the change screen is shown.
            _passwordChangeAutoLogonTriggered = false;
            _pendingAutoSubmit      = false;

            ShowPasswordChangeFields();
        }

        /// <summary>
        /// Password change required: hide the other inputs and show the new password / confirm password inputs.
        /// </summary>
        private void ShowPasswordChangeFields()
        {
            // Hides every other input and shows only the two new-password boxes and the Change
            // button.
            logger.Debug("ShowPasswordChangeFields: showing password change input fields");
            try
            {
                var credEvents = base.Events;
                if (credEvents is ICredentialProviderCredentialEvents2 cpce2)
                {
                    // Place the submit button next to the confirm password input
                    try { cpce2.SetFieldSubmitButton(this, FieldId.Submit, FieldId.ConfirmPassword); }
                    catch (Exception ex) { logger.Warn("SetFieldSubmitButton(ConfirmPassword) failed", ex); }

                    cpce2.BeginFieldUpdates();

                    // Hide all other fields
                    credEvents.SetFieldState(this, FieldId.PinLabel,             _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.Pin,                  _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.PinCancelLink,        _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.Password,             _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.ActionLink,           _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.RecoveryLogonLink,    _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.BackToNormalAuthLink, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    // Show ONLY input fields for password change
                    credEvents.SetFieldString(this, FieldId.Status,              _statusMessage);
                    credEvents.SetFieldState(this, FieldId.Status,               _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    credEvents.SetFieldString(this, FieldId.NewPassword,         string.Empty);
                    credEvents.SetFieldString(this, FieldId.ConfirmPassword,     string.Empty);
                    credEvents.SetFieldState(this, FieldId.NewPassword,          _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    credEvents.SetFieldState(this, FieldId.ConfirmPassword,      _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    // Overrides the Submit label, since GetStringValue has no label for this
                    // state.
                    credEvents.SetFieldString(this, FieldId.Submit, CpStrings.ChangePassword);
                    credEvents.SetFieldState(this, FieldId.Submit, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    // Focus on the first new-password box.
                    credEvents.SetFieldInteractiveState(this, FieldId.NewPassword,
                        _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED);
                    cpce2.EndFieldUpdates();
                }
                else
                {
                    _provider?.OnCredentialsProvided();
                }
            }
            catch (Exception ex)
            {
                logger.Warn("ShowPasswordChangeFields failed", ex);
            }
        }

        /// <summary>
        /// Stays in PasswordChangeRequired. It only replaces the status and empties both inputs for
        /// a fresh attempt.
        /// </summary>
        private void ShowPasswordChangeFailure(int ntsStatus)
        {
            try
            {
                // Only the status is mapped (substatus 0). If mapping throws, the generic
                // change-failed text is used below.
                _statusMessage = Properties.CpFailureText.ForNtStatus((uint)ntsStatus, 0);
                _passwordChangeError = true;
            }
            catch (Exception ex)
            {
                logger.Warn("ReportResult: failed to resolve password change failure NTSTATUS", ex);
                _statusMessage = CpStrings.PasswordChangeFailedReenter;
                _passwordChangeError = true;
            }

            // Clear the input fields (re-enter from the first input)
            _enteredNewPassword     = null;
            _enteredConfirmPassword = null;
            try
            {
                var credEvents = base.Events;
                if (credEvents is ICredentialProviderCredentialEvents2 cpce2)
                {
                    cpce2.BeginFieldUpdates();
                    credEvents.SetFieldString(this, FieldId.Status, _statusMessage);
                    credEvents.SetFieldState(this, FieldId.Status, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    credEvents.SetFieldString(this, FieldId.NewPassword, string.Empty);
                    credEvents.SetFieldString(this, FieldId.ConfirmPassword, string.Empty);
                    credEvents.SetFieldInteractiveState(this, FieldId.NewPassword,
                        _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED);
                    // The batch keeps the Change button and field visibility as they are.
                    cpce2.EndFieldUpdates();
                }
            }
            catch (Exception ex)
            {
                logger.Warn("ShowPasswordChangeFailure failed", ex);
            }
        }

        private void SaveNewPasswordCacheAfterChange()
        {
            // Password-only tiles never had a FIDO credential to bind the cache to.
            if (_passwordOnlyMode) return;   // Password-only mode has no cache

            // Without FIDO credential material the cache cannot be regenerated, so invalidate the stale cache instead.
            if (_lastCredentialId == null || _lastCredentialId.Length == 0)
            {
                logger.Info("Password change succeeded: no FIDO credential material. Invalidating stale password cache instead of saving.");
                try
                {
                    var invalidated = _controller.InvalidatePasswordCache(_sid);
                    // Logs how many stale entries the controller reports it removed.
                    logger.Info($"Invalidated {invalidated} stale password cache entries after password change (sid={_sid}).");
                }
                catch (Exception ex)
                {
                    logger.Warn("Failed to invalidate stale password cache after password change.", ex);
                }
                return;
            }

            // The typed new password, which the change just accepted. A null value becomes empty.
            var newPassword = _enteredNewPassword ?? string.Empty;
            try
            {
                // The same master key rule as ReportResult applies: cache only if the
                // authentication result allowed it.
                if (_isMasterKey)
                {
                    if (_masterKeyCacheEnabled)
                    {
                        logger.Info("Password change succeeded: saving new password to master key cache");
                        _controller.ExecuteRegistrationForMaster(_sid, newPassword, _lastCredentialId, _lastHmacSecret, _lastAaguid, _lastUserVerified);
                    }
                    else
                    {
                        logger.Info("Password change succeeded: not saving cache due to require-password-every-time setting.");
                    }
                }
                else
                {
                    logger.Info("Password change succeeded: saving new password to cache");
                    _controller.ExecuteRegistration(_sid, newPassword, _lastCredentialId, _lastHmacSecret, _lastAaguid, _lastUserVerified);
                }
            }
            catch (Exception ex)
            {
                // Cache errors are logged only. The auto-logon that follows still proceeds.
                logger.Warn("Failed to save cache after password change.", ex);
            }
        }

        /// <summary>
        /// Reached only from the Failed state through the recovery link.
        /// </summary>
        private void EnterRecoveryInputMode()
        {
            // The failure text is saved so the back link can restore it.
            _preRecoveryStatusMessage = _statusMessage;
            _fidoState                = FidoAuthState.RecoveryInput;
            _statusMessage            = CpStrings.EnterRecoveryCode;
            // The Password field now carries the recovery code, so any earlier entry is dropped.
            _enteredPassword          = null;

            try
            {
                var credEvents = base.Events;
                if (credEvents is ICredentialProviderCredentialEvents2 cpce2)
                {
                    // The recovery code is entered in the password input
                    try { cpce2.SetFieldSubmitButton(this, FieldId.Submit, FieldId.Password); }
                    catch (Exception ex) { logger.Warn("SetFieldSubmitButton(RecoveryCode) failed", ex); }

                    cpce2.BeginFieldUpdates();
                    credEvents.SetFieldString(this, FieldId.Status, _statusMessage);
                    credEvents.SetFieldState(this, FieldId.ActionLink, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.RecoveryLogonLink, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.BackToAccountLink, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldString(this, FieldId.Password, string.Empty);
                    credEvents.SetFieldState(this, FieldId.Password, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    // The Submit label is pushed directly for the recovery screen.
                    credEvents.SetFieldString(this, FieldId.Submit, CpStrings.LogonWithRecoveryCode);
                    credEvents.SetFieldState(this, FieldId.Submit, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    credEvents.SetFieldState(this, FieldId.BackToNormalAuthLink, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    credEvents.SetFieldInteractiveState(this, FieldId.Password,
                        _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED);
                    cpce2.EndFieldUpdates();
                }
            }
            catch (Exception ex)
            {
                logger.Warn("EnterRecoveryInputMode failed", ex);
            }
        }

        /// <summary>
        /// Returns to the Failed screen. If no failure text was saved, the generic one is used.
        /// </summary>
        private void LeaveRecoveryInputMode()
        {
            _statusMessage = _preRecoveryStatusMessage ?? CpStrings.AuthFailed;
            _fidoState     = FidoAuthState.Failed;
            _enteredPassword         = null;
            // A verified but unused code is forgotten here and is never consumed.
            _pendingRecoveryCodeId   = null;
            ShowFailedState();
        }

        /// <summary>
        /// Entered only after VerifyRecoveryCodeOnly succeeded. The Password field is reused for
        /// the account password.
        /// </summary>
        private void EnterRecoveryPasswordInputMode()
        {
            _fidoState     = FidoAuthState.RecoveryPasswordInput;
            _statusMessage = CpStrings.RecoveryCodeVerifiedEnterPassword;
            _enteredPassword = null;

            try
            {
                var credEvents = base.Events;
                if (credEvents is ICredentialProviderCredentialEvents2 cpce2)
                {
                    try { cpce2.SetFieldSubmitButton(this, FieldId.Submit, FieldId.Password); }
                    catch (Exception ex) { logger.Warn("SetFieldSubmitButton(RecoveryPassword) failed", ex); }

                    cpce2.BeginFieldUpdates();
                    credEvents.SetFieldString(this, FieldId.Status, _statusMessage);
                    credEvents.SetFieldString(this, FieldId.Password, string.Empty);
                    // Submit goes back to a normal Sign in label for the password step.
                    credEvents.SetFieldString(this, FieldId.Submit, CpStrings.SignIn);
                    credEvents.SetFieldState(this, FieldId.Password, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    credEvents.SetFieldState(this, FieldId.Submit, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    credEvents.SetFieldState(this, FieldId.BackToNormalAuthLink, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    credEvents.SetFieldInteractiveState(this, FieldId.Password,
                        _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED);
                    cpce2.EndFieldUpdates();
                }
            }
            catch (Exception ex)
            {
                logger.Warn("EnterRecoveryPasswordInputMode failed", ex);
            }
        }

        /// <summary>
        /// Pushes only the status string, without changing visibility. Worker threads call it
        /// through the message callbacks passed to the controller.
        /// </summary>
        private void UpdateStatusMessage()
        {
            try
            {
                var credEvents = base.Events;
                if (credEvents is ICredentialProviderCredentialEvents2 cpce2)
                {
                    cpce2.BeginFieldUpdates();
                    credEvents.SetFieldString(this, FieldId.Status, _statusMessage);
                    cpce2.EndFieldUpdates();
                }
            }
            catch (Exception ex)
            {
                logger.Warn("UpdateStatusMessage failed", ex);
            }
        }

        /// <summary>
        /// Used after a rejected recovery code. Status and empty code input are pushed in one
        /// batch, and focus returns to the code box.
        /// </summary>
        private void ClearRecoveryInputAndShowError()
        {
            try
            {
                var credEvents = base.Events;
                if (credEvents is ICredentialProviderCredentialEvents2 cpce2)
                {
                    cpce2.BeginFieldUpdates();
                    credEvents.SetFieldString(this, FieldId.Status, _statusMessage);
                    credEvents.SetFieldState(this, FieldId.Status,
                        _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    credEvents.SetFieldString(this, FieldId.Password, string.Empty);
                    credEvents.SetFieldInteractiveState(this, FieldId.Password,
                        _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED);
                    cpce2.EndFieldUpdates();
                }
            }
            catch (Exception ex)
            {
                logger.Warn("ClearRecoveryInputAndShowError failed", ex);
            }
        }

        /// <summary>
        /// Sets the action link label and makes it visible, without touching other fields.
        /// </summary>
        private void ShowActionLink(string label)
        {
            try
            {
                var credEvents = base.Events;
                if (credEvents is ICredentialProviderCredentialEvents2 cpce2)
                {
                    cpce2.BeginFieldUpdates();
                    credEvents.SetFieldString(this, FieldId.ActionLink, label);
                    credEvents.SetFieldState(this, FieldId.ActionLink,
                        _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    cpce2.EndFieldUpdates();
                }
            }
            catch (Exception ex)
            {
                logger.Warn("ShowActionLink failed", ex);
            }
        }

        /// <summary>
        /// Shown when a FIDO operation begins. It hides every input and link, leaving status and
        /// Cancel.
        /// </summary>
        private void ShowAuthenticatingState()
        {
            logger.Debug($"ShowAuthenticatingState: switching to authenticating display ({_statusMessage})");
            try
            {
                var credEvents = base.Events;

                if (credEvents is ICredentialProviderCredentialEvents2 cpce2)
                {
                    cpce2.BeginFieldUpdates();
                    credEvents.SetFieldState(this, FieldId.PinLabel, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.Pin, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.PinCancelLink, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.Password, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.Submit, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.RecoveryLogonLink, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.BackToNormalAuthLink, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.BackToAccountLink, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.UserNameInput, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    // Hides the unbound account entry fields that may still be on screen after
                    // resolution.
                    credEvents.SetFieldState(this, FieldId.SignInTo, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);

                    // Unbound mode: show the resolved account name on the tile.
                    if (_unboundMode && !string.IsNullOrEmpty(_accountName))
                    {
                        credEvents.SetFieldString(this, FieldId.UserName, _accountName);
                        credEvents.SetFieldState(this, FieldId.UserName, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    }

                    credEvents.SetFieldString(this, FieldId.Status, _statusMessage);
                    // Cancel is set explicitly, because the link may still read Retry from a
                    // failure.
                    credEvents.SetFieldString(this, FieldId.ActionLink, CpStrings.Cancel);

                    credEvents.SetFieldState(this, FieldId.Status,
                        _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    credEvents.SetFieldState(this, FieldId.ActionLink,
                        _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);

                    cpce2.EndFieldUpdates();
                }
                else
                {
                    _provider?.OnCredentialsProvided();
                }
            }
            catch (Exception ex)
            {
                logger.Warn("ShowAuthenticatingState failed", ex);
            }
        }

        // ---- State initialization ----

        private void ResetState()
        {
            // Clears per-attempt data and returns to Idle. It keeps _sid, _accountName, the mode
            // flags, _regPhase and the saved credential data, so the next attempt targets the same
            // account.
            logger.Debug("ResetState: resetting state");
            _fidoState          = FidoAuthState.Idle;
            _pendingAutoSubmit  = false;
            _fidoPassword       = null;
            _enteredPassword    = null;
            _currentPassword    = null;
            _cancelAction       = null;
            _pendingRecoveryCodeId = null;
            _passwordInputError = false;
            _enteredNewPassword = null;
            _enteredConfirmPassword = null;
            _passwordChangeError    = false;
            // Also cancels any password-change auto-logon. SetSelected will no longer answer with
            // pbAutoLogon.
            _passwordChangeAutoLogonTriggered = false;
            _failedByCancel     = false;
            // Puts back the default touch prompt that StartFidoAuthentication also sets.
            _statusMessage      = CpStrings.ConnectFidoKey;
        }

        /// <summary>
        /// Reset to unbound state (the state at the time of creation).
        /// Clears the resolved SID, account name and input values and waits for the next account input.
        /// </summary>
        private void ResetUnboundState()
        {
            // Clears everything ResetState clears, plus the resolved identity and any modes
            // entered after resolution.
            logger.Debug("ResetUnboundState: reverting to unbound state");
            _fidoState = FidoAuthState.UnboundUserNameInput;
            _pendingAutoSubmit = false;
            _fidoPassword = null;
            _enteredPassword = null;
            _currentPassword = null;
            _enteredUserName = null;
            _cancelAction = null;
            _pendingRecoveryCodeId = null;
            // Identity is dropped, so GetFieldState hides UserName again and controller calls
            // cannot target the previous account.
            _sid = null;
            _accountName = null;
            _statusMessage = CpStrings.EnterAccountId;
            // Leave password-only / forced registration modes entered from unbound mode
            _passwordOnlyMode = false;
            _registrationMode = false;
            _regPhase = RegPhase.PasswordInput;
            _verifiedPassword = null;
            _passwordInputError = false;
            _enteredNewPassword = null;
            _enteredConfirmPassword = null;
            _passwordChangeError = false;
            _passwordChangeAutoLogonTriggered = false;
            _failedByCancel = false;
        }

        // ---- Unbound account name entry + "Sign in to" help display ----

        /// <summary>
        /// Builds the "Sign in to" hint for the currently entered account name.
        /// Returns an empty string if the hint should not be shown or the target cannot be determined.
        /// </summary>
        private string BuildSignInToText()
        {
            // When the convention says the hint is off, an empty string is returned even if a
            // target exists.
            if (!LogonTargetConvention.ShouldShow) return string.Empty;
            // A null typed name is treated as empty.
            var place = LogonTargetConvention.GetSignInToPlace(_enteredUserName ?? string.Empty);
            if (!string.IsNullOrEmpty(place))
            {
                // The place is inserted into the localized format. For any empty place no text is
                // produced.
                return string.Format(CpStrings.SignInToFormat, place);
            }
            return string.Empty;
        }

        /// <summary>Updates the "Sign in to" hint while the account name is being typed (SetStringValue).</summary>
        private void UpdateSignInToField()
        {
            // Ignored outside unbound account entry, so typing into other fields never touches the
            // hint.
            if (!_unboundMode || _fidoState != FidoAuthState.UnboundUserNameInput) return;
            if (!LogonTargetConvention.ShouldShow) return;
            // A plain SetFieldString without batching. A null Events skips the update silently.
            try { base.Events?.SetFieldString(this, FieldId.SignInTo, BuildSignInToText()); }
            catch (Exception ex) { logger.Warn("UpdateSignInToField failed", ex); }
        }

        /// Unbound mode: Show account name input field with focus and the submit button next to it.
        private void ShowUserNameInputField()
        {
            // Shown from SetSelected, from cancel links, and whenever an unbound tile resets.
            logger.Debug("ShowUserNameInputField: showing user name input field");
            try
            {
                var credEvents = base.Events;
                if (credEvents is ICredentialProviderCredentialEvents2 cpce2)
                {
                    // Place the submit button next to the account name input
                    try { cpce2.SetFieldSubmitButton(this, FieldId.Submit, FieldId.UserNameInput); }
                    catch (Exception ex) { logger.Warn("SetFieldSubmitButton(UserNameInput) failed", ex); }

                    cpce2.BeginFieldUpdates();

                    // Hide all other fields
                    credEvents.SetFieldState(this, FieldId.UserName, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.PinLabel, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.Pin, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.PinCancelLink, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.Password, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.RecoveryLogonLink, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.BackToNormalAuthLink, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.BackToAccountLink, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldState(this, FieldId.ActionLink, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);

                    // Show account input field
                    credEvents.SetFieldString(this, FieldId.Status, _statusMessage);
                    // The previous input is restored, or empty after a reset.
                    credEvents.SetFieldString(this, FieldId.UserNameInput, _enteredUserName ?? string.Empty);
                    // The Submit label becomes Next for the account step.
                    credEvents.SetFieldString(this, FieldId.Submit, CpStrings.Next);
                    credEvents.SetFieldState(this, FieldId.Status, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    credEvents.SetFieldState(this, FieldId.UserNameInput,
                        _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    credEvents.SetFieldState(this, FieldId.Submit, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);

                    // "Sign in to" hint
                    if (LogonTargetConvention.ShouldShow)
                    {
                        credEvents.SetFieldString(this, FieldId.SignInTo, BuildSignInToText());
                        credEvents.SetFieldState(this, FieldId.SignInTo,
                            _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    }
                    else
                    {
                        credEvents.SetFieldState(this, FieldId.SignInTo, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    }

                    // Give focus to the account name input.
                    credEvents.SetFieldInteractiveState(this, FieldId.UserNameInput,
                        _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED);

                    cpce2.EndFieldUpdates();
                }
                else
                {
                    _provider?.OnCredentialsProvided();
                }
            }
            catch (Exception ex)
            {
                logger.Warn("ShowUserNameInputField failed", ex);
            }
        }

        /// <summary>Not registered + allowed → password-only mode</summary>
        private void EnterPasswordOnlyModeFromUnbound()
        {
            // _unboundMode stays true. GetFieldState and ShowPasswordField therefore still offer
            // Cancel back to account entry.
            logger.Info($"EnterPasswordOnlyModeFromUnbound: unbound -> password-only mode (account={_accountName})");
            _passwordOnlyMode = true;
            _fidoState        = FidoAuthState.SuccessNoCache;
            _statusMessage    = CpStrings.EnterPassword;
            // The password screen is pushed first. The separate batch below swaps the account
            // input for the resolved name.
            ShowPasswordField();
            try
            {
                var credEvents = base.Events;
                if (credEvents is ICredentialProviderCredentialEvents2 cpce2)
                {
                    cpce2.BeginFieldUpdates();
                    credEvents.SetFieldState(this, FieldId.UserNameInput, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    // A null account name is shown as empty.
                    credEvents.SetFieldString(this, FieldId.UserName, _accountName ?? string.Empty);
                    credEvents.SetFieldState(this, FieldId.UserName, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    cpce2.EndFieldUpdates();
                }
            }
            catch (Exception ex)
            {
                logger.Warn("EnterPasswordOnlyModeFromUnbound: failed to switch Username display", ex);
            }
        }

        /// <summary>Unregistered + permitted + ForceFidoRegistrationOnFirstLogon=ON → forced registration mode</summary>
        private void EnterRegistrationModeFromUnbound()
        {
            // Like the password-only switch, but registration then starts through GetSerialization
            // in the PasswordInput phase.
            logger.Info($"EnterRegistrationModeFromUnbound: unbound -> forced registration mode (account={_accountName})");
            _registrationMode = true;
            _regPhase         = RegPhase.PasswordInput;
            _fidoState        = FidoAuthState.SuccessNoCache;
            _statusMessage    = CpStrings.EnterPasswordToRegister;
            // Shows the password prompt for verification before the authenticator is used.
            ShowPasswordField();
            try
            {
                var credEvents = base.Events;
                if (credEvents is ICredentialProviderCredentialEvents2 cpce2)
                {
                    cpce2.BeginFieldUpdates();
                    credEvents.SetFieldState(this, FieldId.UserNameInput, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    credEvents.SetFieldString(this, FieldId.UserName, _accountName ?? string.Empty);
                    credEvents.SetFieldState(this, FieldId.UserName, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    cpce2.EndFieldUpdates();
                }
            }
            catch (Exception ex)
            {
                logger.Warn("EnterRegistrationModeFromUnbound: failed to switch Username display", ex);
            }
        }

        /// <summary>
        /// Resolves the entered account name and continues with FIDO authentication,
        /// password-only mode or forced registration depending on the registration state and the settings.
        /// </summary>
        private int HandleUnboundUserNameSubmit(
            out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr,
            out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs,
            out string ppszOptionalStatusText,
            out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            // Every out value is set first, so every return path gives LogonUI "no credential
            // yet".
            pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION { clsidCredentialProvider = GetGUID() };
            pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
            ppszOptionalStatusText = null;
            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;

            var inputName = _enteredUserName;
            // Blank or whitespace-only input just repeats the prompt.
            if (string.IsNullOrWhiteSpace(inputName))
            {
                logger.Debug("HandleUnboundUserNameSubmit: no input");
                _statusMessage = CpStrings.EnterAccountId;
                UpdateStatusMessage();
                return HRESULT.S_FALSE;
            }

            // Logon origin for the event log (local or remote client name)
            var fromClient = RemoteAccessInfoUtils.IsRemoteAccess
                ? (RemoteAccessInfoUtils.RemoteClientName ?? "remote")
                : "local";

            // The controller returns a status plus the resolved sid and canonical account name.
            var resolved = _controller.ResolveAndCheckAccount(inputName);
            switch (resolved.Status)
            {
                case StandaloneCpCredentialController.AccountResolveStatus.NotFound:
                    logger.Info($"HandleUnboundUserNameSubmit: account not found ({inputName})");
                    // An unknown account is logged with the text as typed.
                    NorteRelEventLogger.WriteManualEntryAccountNotFound(
                        inputName, GetCurrentSessionId(), fromClient);
                    _statusMessage = CpStrings.AccountNotFound;
                    UpdateStatusMessage();
                    return HRESULT.S_FALSE;

                case StandaloneCpCredentialController.AccountResolveStatus.NotRegistered:
                    // FIDO is not registered → check the AllowLogonWithoutCredential setting.
                    try
                    {
                        // Settings are read on every submit. If loading throws, these choices are
                        // skipped and the master key check below runs.
                        var sd = StandaloneSettingDefine.Load();
                        // Compared exactly against "Allowed", so any other value, including
                        // different casing, counts as not allowed.
                        var allow = sd.AllowLogonWithoutCredential == "Allowed";
                        // Forced registration takes precedence over password-only logon.
                        if (allow && sd.ForceFidoRegistrationOnFirstLogon)
                        {
                            logger.Info($"HandleUnboundUserNameSubmit: FIDO unregistered -> transition to forced registration mode (sid={resolved.Sid})");
                            NorteRelEventLogger.WriteManualEntryCredentialNotRegistered(
                                resolved.AccountName, "switching to forced registration mode",
                                GetCurrentSessionId(), fromClient, resolved.Sid);
                            // The resolved identity is adopted, and the typed name is dropped.
                            _sid = resolved.Sid;
                            _accountName = resolved.AccountName;
                            _enteredUserName = null;
                            EnterRegistrationModeFromUnbound();
                            return HRESULT.S_FALSE;
                        }
                        if (allow)
                        {
                            logger.Info($"HandleUnboundUserNameSubmit: FIDO unregistered -> transition to password-only mode (sid={resolved.Sid})");
                            NorteRelEventLogger.WriteManualEntryCredentialNotRegistered(
                                resolved.AccountName, "switching to password-only mode",
                                GetCurrentSessionId(), fromClient, resolved.Sid);
                            _sid = resolved.Sid;
                            _accountName = resolved.AccountName;
                            _enteredUserName = null;
                            EnterPasswordOnlyModeFromUnbound();
                            return HRESULT.S_FALSE;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Warn("HandleUnboundUserNameSubmit: failed to load settings", ex);
                    }

                    // Check whether at least one master key is registered.
                    var hasMasterKey = false;
                    try
                    {
                        var masterStore = new MasterCredentialStore(StandalonePathConst.MasterCredentialDir);
                        hasMasterKey = masterStore.Count > 0;
                    }
                    catch (Exception ex) { logger.Debug($"HandleUnboundUserNameSubmit: failed to get master key presence (ignored): {ex.Message}"); }

                    // With at least one master key stored, the normal FIDO path starts for this
                    // account.
                    if (hasMasterKey)
                    {
                        // A master key exists: allow FIDO authentication with it.
                        logger.Info($"HandleUnboundUserNameSubmit: FIDO unregistered but master key present -> normal FIDO authentication path (sid={resolved.Sid})");
                        NorteRelEventLogger.WriteManualEntryCredentialNotRegistered(
                            resolved.AccountName, "proceeding to FIDO authentication via master key", GetCurrentSessionId(), fromClient, resolved.Sid);
                        _sid = resolved.Sid;
                        _accountName = resolved.AccountName;
                        _enteredUserName = null;
                        // Resets the attempt state while keeping the just-adopted sid and account.
                        ResetState();
                        try
                        {
                            if (base.Events is ICredentialProviderCredentialEvents2 cpce2)
                            {
                                // The submit button moves to the Password field for the manual
                                // entry that may follow the touch.
                                cpce2.SetFieldSubmitButton(this, FieldId.Submit, FieldId.Password);
                            }
                        }
                        catch (Exception ex) { logger.Warn("SetFieldSubmitButton failed", ex); }
                        // Starts FIDO right away, without waiting for another SetSelected.
                        StartFidoAuthentication();
                        return HRESULT.S_FALSE;
                    }

                    logger.Info($"HandleUnboundUserNameSubmit: FIDO credential unregistered (sid={resolved.Sid}) - logon not allowed by settings");
                    NorteRelEventLogger.WriteManualEntryCredentialNotRegistered(
                        resolved.AccountName, "logon not allowed (denied by configuration)",
                        GetCurrentSessionId(), fromClient, resolved.Sid);
                    // When the settings deny it and no master key exists, the tile stays at
                    // account entry and shows the notice.
                    _statusMessage = CpStrings.NoFidoCredentialForAccount;
                    UpdateStatusMessage();
                    return HRESULT.S_FALSE;

                case StandaloneCpCredentialController.AccountResolveStatus.Success:
                    logger.Info($"HandleUnboundUserNameSubmit: resolution succeeded sid={resolved.Sid}, name={resolved.AccountName}");
                    // A registered account goes straight into FIDO authentication under the
                    // resolved identity.
                    _sid = resolved.Sid;
                    _accountName = resolved.AccountName;
                    _enteredUserName = null;
                    ResetState();
                    try
                    {
                        var credEvents = base.Events;
                        if (credEvents is ICredentialProviderCredentialEvents2 cpce2)
                        {
                            cpce2.SetFieldSubmitButton(this, FieldId.Submit, FieldId.Password);
                        }
                    }
                    catch (Exception ex) { logger.Warn("SetFieldSubmitButton failed", ex); }
                    StartFidoAuthentication();
                    return HRESULT.S_FALSE;   // Wait for FIDO authentication

                default:
                    logger.Warn($"HandleUnboundUserNameSubmit: unknown Status={resolved.Status}");
                    // An unexpected status leaves the tile at account entry.
                    return HRESULT.S_FALSE;
            }
        }

        // ---- Base class overrides ----

        protected override string GetInputAccountName()
        {
            // The account name the base serializes. In unbound mode it is the name the controller
            // resolved, not the text typed.
            return _accountName;
        }

        /// <summary>
        /// Resolves the entered account name to a fully qualified logon name.
        /// </summary>
        protected override string GetAccountFullName(string inputAccountName)
        {
            // The base qualifies the name before logon, using the same convention that produces
            // the "Sign in to" hint.
            return LogonTargetConvention.QualifyName(inputAccountName);
        }

        protected override string GetInputPassword()
        {
            // _currentPassword is set by GetSerialization just before each base call. Null becomes
            // empty.
            return _currentPassword ?? string.Empty;
        }

        protected override string GetInputOldPassword()
        {
            // During password change, the old password is the one used for the logon attempt.
            return _currentPassword ?? string.Empty;
        }

        protected override string GetInputNewPassword()
        {
            // Typed new password, or empty.
            return _enteredNewPassword ?? string.Empty;
        }

        protected override string GetInputConfirmPassword()
        {
            // The base compares this with the new password and reports MessageNewPasswordUnmatch
            // on a mismatch.
            return _enteredConfirmPassword ?? string.Empty;
        }

        protected override Guid GetGUID()
        {
            // Fixed provider GUID, used for every clsidCredentialProvider in the serializations
            // built here and in the base.
            return new Guid("C1D2E3F4-A5B6-4789-0A1B-2C3D4E5F6789");
        }

        /// <summary>
        /// Localized messages that the base shows for its own password-change checks.
        /// </summary>
        protected override string MessageNewPasswordUnmatch => CpStrings.NewPasswordMismatch;
        protected override string MessagePasswordExpiredAndSelectUser => CpStrings.PasswordExpiredSelectUser;

        // ---- Tile image ----

        /// <summary>
        /// Bitmap cache of the embedded tile image. The load is attempted only once (double-checked locking).
        /// </summary>
        private static volatile System.Drawing.Bitmap _tileImage;
        /// <summary>
        /// Volatile makes the unlocked first check in GetTileImage see the result that another
        /// thread published under the lock.
        /// </summary>
        private static volatile bool _tileImageLoadAttempted;
        /// <summary>
        /// The only lock for the static image cache, shared by all tiles.
        /// </summary>
        private static readonly object _tileImageLock = new object();

        // ---- Field IDs ----

        private static class FieldId
        {
            /// <summary>
            /// These numbers are the dwFieldID values LogonUI passes to every method here. They run
            /// from 0 to 18 without gaps, and IDs outside the range are rejected.
            /// </summary>
            public const uint TileImage            = 0;
            public const uint Title                = 1;
            public const uint UserName             = 2;
            public const uint Status               = 3;
            public const uint ActionLink           = 4;
            public const uint Password             = 5;
            public const uint Submit               = 6;
            public const uint PinLabel             = 7;
            public const uint Pin                  = 8;
            public const uint PinCancelLink        = 9;
            public const uint RecoveryLogonLink    = 10;
            public const uint BackToNormalAuthLink = 11;
            public const uint UserNameInput        = 12;
            public const uint NewPassword          = 13;
            public const uint ConfirmPassword      = 14;
            public const uint NewPin               = 15;
            public const uint ConfirmPin           = 16;
            public const uint SignInTo             = 17;
            public const uint BackToAccountLink    = 18;
        }

        // ---- PIN callbacks for the FIDO library ----

        private sealed class StandaloneCpPinReturner : IPinReturnable, IPinAbortable
        {
            /// <summary>
            /// Bridges the FIDO library's PIN callbacks to this tile. One instance is created per
            /// authentication or registration attempt.
            /// </summary>
            private readonly StandaloneCpCredential _parent;

            public StandaloneCpPinReturner(StandaloneCpCredential parent)
            {
                _parent = parent;
            }

            public string GetPin()
            {
                // Blocks the library thread until the user submits or cancels on the tile.
                return _parent.WaitForPin();
            }

            public void Abort()
            {
                // Library-initiated aborts take the same path as the PIN cancel link.
                _parent.AbortPinWait();
            }
        }

        /// <summary>
        /// Used only by forced registration. It lets the library ask for a new PIN when the
        /// authenticator requires one.
        /// </summary>
        private sealed class StandaloneCpPinSettingProvider : IPinSettingParameterProvider, IPinAbortable
        {
            private readonly StandaloneCpCredential _parent;

            public StandaloneCpPinSettingProvider(StandaloneCpCredential parent)
            {
                _parent = parent;
            }

            public PinSettingParameter GetPinSettingParameter(bool needOldPin)
            {
                // Blocks until a validated new PIN is submitted, or throws Fido2AbortException on
                // cancel.
                return _parent.WaitForNewPin(needOldPin);
            }

            public void Abort()
            {
                // Wakes WaitForNewPin with the abort flag set.
                _parent.AbortNewPinWait();
            }
        }
    }
}
