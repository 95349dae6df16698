using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using CredProvider.NET.Interop2;
using log4net;
using Misaria.Norterel.FidoStandalone.CredentialProvider.Controller;
using Misaria.Norterel.FidoStandalone.CredentialProvider.View;
using Misaria.Norterel.FidoStandalone.Common.Define;
using Misaria.Norterel.FidoStandalone.Common.Environment;
using Misaria.NorteRel.Common.CredentialProvider.View;
using Misaria.NorteRel.CredentialProvider.Common;
using HRESULT = Misaria.NorteRel.CredentialProvider.Common.Constants.HRESULT;

namespace Misaria.Norterel.FidoStandalone.CredentialProvider.Base
{
    /// <summary>
    /// Standalone FIDO2 Credential Provider.
    ///  - Shows one tile per user that has standalone data (or a fallback tile).
    ///  - Standalone SecureMode: Filter suppresses the other CPs.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("C1D2E3F4-A5B6-4789-0A1B-2C3D4E5F6789")]
    [ProgId("FidoStandaloneCredentialProvider")]
    public partial class StandaloneCpProvider : CredentialProviderBase, ICredentialProviderFilterUnsafe
    {
        private readonly StandaloneCpProviderController _controller;
        private _CREDENTIAL_PROVIDER_USAGE_SCENARIO _cpus;

        // Set when on the remote connection path only a single standalone credential is on the tile list.
        // GetCredentialCount uses them to fix the default to that single credential.
        private bool _remoteSingleUser;
        private bool _remoteManualEntryOnly;

        // The user that was NLA-authenticated at the RDP connection stage.
        // Captured in UpdateRemoteCredential from the serialization buffer that NLA passes in,
        // so SetUserArray can bind to the correct standalone credential.
        internal static NlaConnectionInfo NlaAuthenticatedUser;

        // Set when UpdateRemoteCredential ran for the current remote logon. Lets SetUserArray
        // tell the "user not identified" case (capture ran but no user could be resolved) apart
        // from the window where SetUserArray runs before UpdateRemoteCredential.
        internal static bool NlaCaptureAttempted;

        /// <summary>
        /// Logging is configured from Conf\Log4net.Config.xml next to this assembly, so the config
        /// file has to be deployed beside the DLL.
        /// </summary>
        public StandaloneCpProvider()
        {
            _credentials = new List<StandaloneCpCredential>();
            log4net.Config.XmlConfigurator.Configure(
                new System.IO.FileInfo(System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                    "Conf", "Log4net.Config.xml")));
            // The logger is fetched only after the XmlConfigurator call so it picks up the
            // configured appenders.
            logger = LogManager.GetLogger(typeof(StandaloneCpProvider));
            logger.Info("StandaloneCpProvider created.");
            _controller = new StandaloneCpProviderController();
        }

        #region CredentialProviderBase

        public override CredentialView GetView()
        {
            // Reloads settings and license each time the view is requested.
            _controller.Initialize();
            return StandaloneCpView.CreateView();
        }

        /// <summary>
        /// Only logon and unlock are supported; other scenarios such as CredUI or change password
        /// get E_NOTIMPL, so this provider does not appear there.
        /// </summary>
        public override int SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint dwFlags)
        {
            switch (cpus)
            {
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION:
                    _cpus = cpus;
                    logger.Info($"SetUsageScenario: {cpus}");
                    return HRESULT.S_OK;
                default:
                    return HRESULT.E_NOTIMPL;
            }
        }

        public override int SetUserArray(ICredentialProviderUserArray users)
        {
            // The list and remote flags are rebuilt from scratch; a failure partway through leaves
            // only the tiles added so far, and S_OK is still returned.
            _credentials.Clear();
            _remoteSingleUser = false;
            _remoteManualEntryOnly = false;
            try
            {
                // A license that is not operational yields no tiles at all.
                var lic = Norterel.FidoStandalone.Common.License.LicenseValidator.Check();
                // A null result is treated as operational here, while Filter and
                // UpdateRemoteCredential dereference the result directly.
                if (lic != null && !lic.IsOperational)
                {
                    logger.Info($"License state={lic.Status}: not operating the CP and hiding tiles.");
                    return HRESULT.S_OK;
                }

                return BuildUserTiles(users);
            }
            catch (Exception ex)
            {
                logger.Warn("SetUserArray failed", ex);
            }
            return HRESULT.S_OK;
        }

        /// <summary>
        /// SetUserArray after its license check: one tile per user, chosen by the settings and
        /// stores, plus the unbound tile at logon.
        /// </summary>
        internal int BuildUserTiles(ICredentialProviderUserArray users)
        {
            try
            {
                var cfg = Norterel.FidoStandalone.Common.Define.StandaloneSettingDefine.Load();
                bool allowMasterPassword = cfg.AllowLogonWithoutCredential == "Allowed";
                // Forced registration needs the password fallback to be allowed; on its own the
                // ForceFidoRegistrationOnFirstLogon setting has no effect.
                bool forceRegistration = allowMasterPassword && cfg.ForceFidoRegistrationOnFirstLogon;
                // Secure mode only counts when the provider is enabled as well.
                bool isSecureMode = cfg.IsCpEnabled && cfg.IsSecureModeEnabled;

                // Detect presence of a local master password.
                bool hasMasterPasswordConfigured = false;
                // A store that cannot be read counts as no master password, so tile choice falls
                // through to the next rule instead of failing the enumeration.
                try
                {
                    var masterStore = new Norterel.FidoStandalone.Common.Store.MasterCredentialStore(
                        Norterel.FidoStandalone.Common.Define.StandalonePathConst.MasterCredentialDir);
                    hasMasterPasswordConfigured = masterStore.Count > 0;
                }
                catch (Exception ex)
                {
                    logger.Debug($"Failed to get master key presence (ignored): {ex.Message}");
                }

                var credentialDir = Norterel.FidoStandalone.Common.Define.StandalonePathConst.CredentialDir;
                // Read once into a local so both remote branches see the same snapshot of the
                // static field.
                var nlaUser = NlaAuthenticatedUser;

                // ----------------------------------------------------------------------
                // Remote session (RDP) with a captured NLA user: show only the connecting user.
                // ----------------------------------------------------------------------
                if (_cpus == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON
                    && RemoteAccessInfoUtils.IsRemoteAccess && nlaUser != null)
                {
                    // The SID can be null when name resolution failed; in that case only the
                    // unregistered-info tile under the account name is possible.
                    var sid = nlaUser.Sid;

                    // Whether the NLA user is enumerated in the ICredentialProviderUserArray.
                    // When it is not, the tile is disguised as user-selectable.
                    bool nlaSidInArray = !string.IsNullOrEmpty(sid) && IsSidInUserArray(users, sid);

                    StandaloneCpCredential matched = null;
                    if (!string.IsNullOrEmpty(sid))
                    {
                        var name = ResolveAccountName(sid);
                        // Precedence matches the local loop: registered store, then forced
                        // registration, then password fallback, then master password.
                        if (System.IO.File.Exists(System.IO.Path.Combine(credentialDir, $"{sid}.cred.enc")))
                        {
                            // Registered: regular tile.
                            matched = new StandaloneCpCredential(sid, name, _cpus, this);
                        }
                        else if (forceRegistration)
                        {
                            matched = new StandaloneCpCredential(sid, name, _cpus, this, false, true, false, false);
                        }
                        else if (allowMasterPassword)
                        {
                            matched = new StandaloneCpCredential(sid, name, _cpus, this, true, false, false, false);
                        }
                        else if (hasMasterPasswordConfigured)
                        {
                            // A master password is configured: regular tile so the master gate can run.
                            matched = new StandaloneCpCredential(sid, name, _cpus, this);
                        }
                    }

                    if (matched != null)
                    {
                        // When Windows did not enumerate this user, the tile is presented as
                        // user-selectable instead of bound to a listed user.
                        matched.DisguiseAsUserSelectable = !nlaSidInArray;
                        _credentials.Add(matched);
                    }
                    else
                    {
                        // No standalone store (or master fallback) for this user: show an
                        // unregistered-info tile rather than no tile at all.
                        var name = !string.IsNullOrEmpty(sid) ? ResolveAccountName(sid) : nlaUser.Name;
                        var disguised = new StandaloneCpCredential(sid, name, _cpus, this,
                            false, false, false, true);
                        disguised.DisguiseAsUserSelectable = !nlaSidInArray;
                        _credentials.Add(disguised);
                    }

                    // Makes GetCredentialCount pick index 0 as the default, since this branch
                    // leaves exactly one tile.
                    _remoteSingleUser = true;
                    logger.Info($"SetUserArray (remote single-user) completed. " +
                        $"sid={sid ?? "(unresolved)"}, actionableTile={(matched != null)}, nlaUserEnumerated={nlaSidInArray}, disguised={!nlaSidInArray}");
                    return HRESULT.S_OK;
                }

                // --------------------------------------------------------------------
                // Remote session (RDP) where UpdateRemoteCredential ran but produced no identity.
                // NlaCaptureAttempted is a precondition: SetUserArray can fire before
                // UpdateRemoteCredential, and then the user only looks unidentified because the
                // capture has not run yet.
                // --------------------------------------------------------------------
                if (_cpus == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON
                    && RemoteAccessInfoUtils.IsRemoteAccess
                    && nlaUser == null && NlaCaptureAttempted)
                {
                    // Manual-entry-only tile.
                    _credentials.Add(new StandaloneCpCredential(null, null, _cpus, this, false, false, true, false));
                    // Only a manual-entry tile is shown, so no enumerated local account can be
                    // preselected for an unknown connecting user.
                    _remoteManualEntryOnly = true;
                    logger.Info("SetUserArray (remote, connecting user unidentified): " +
                        "showing the manual-entry tile only to prevent auto-selecting an unrelated account.");
                    return HRESULT.S_OK;
                }

                // --------------------------------------------------------------------
                // Local session (or remote session without NLA capture): normal enumeration.
                // --------------------------------------------------------------------
                users.GetCount(out var count);
                int registeredCount = 0;
                int fallbackCount = 0;       // master password fallback tile
                int adHocRegCount = 0;       // new user: combined account verification + registration tile
                int regTileCount = 0;        // unregistered: info-only tile
                int masterFallbackCount = 0; // unregistered: master password configured tile
                for (uint i = 0; i < count; i++)
                {
                    users.GetAt(i, out var usr);
                    usr.GetSid(out var sid);
                    // Users without a SID get no tile.
                    if (sid == null) continue;

                    // With none of these conditions met, and secure mode off, the user gets no
                    // tile from this provider.
                    if (System.IO.File.Exists(System.IO.Path.Combine(credentialDir, $"{sid}.cred.enc")))
                    {
                        var name = ResolveAccountName(sid);
                        _credentials.Add(new StandaloneCpCredential(sid, name, _cpus, this));
                        registeredCount++;
                    }
                    else if (forceRegistration)
                    {
                        // Combined tile: Windows account verification + registration
                        var name = ResolveAccountName(sid);
                        _credentials.Add(new StandaloneCpCredential(sid, name, _cpus, this, false, true, false, false));
                        adHocRegCount++;
                    }
                    else if (allowMasterPassword)
                    {
                        // Per-user password fallback tile.
                        var name = ResolveAccountName(sid);
                        _credentials.Add(new StandaloneCpCredential(sid, name, _cpus, this, true, false, false, false));
                        fallbackCount++;
                    }
                    else if (hasMasterPasswordConfigured)
                    {
                        // A local master password set is configured but per-user fallback is disabled:
                        // still expose a normal tile so the master gate can run.
                        var name = ResolveAccountName(sid);
                        _credentials.Add(new StandaloneCpCredential(sid, name, _cpus, this, false, false, false, false));
                        masterFallbackCount++;
                    }
                    else if (isSecureMode)
                    {
                        // No standalone store and no master password set; nothing to fall back to.
                        // Show an unregistered-info tile.
                        var name = ResolveAccountName(sid);
                        _credentials.Add(new StandaloneCpCredential(sid, name, _cpus, this, false, false, false, true));
                        regTileCount++;
                    }
                }
                // Unbound tile with a typeable account-name field, added when no user tile exists,
                // when DontDisplayLastUserName is set, or on domain / Azure AD joined machines.
                int blankFallbackCount = 0;
                // The unbound tile is only offered at logon; on unlock only per-user tiles exist,
                // so an unlock with no tiles shows nothing from this provider.
                if (_cpus == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON)
                {
                    // Checked after the loop, so it is true only when no user qualified for any
                    // tile.
                    bool noUserTiles = _credentials.Count == 0;
                    bool dontDisplayLastUser = base.GetDontDisplayLastUserNameStatus();
                    bool isDomainJoined = IsDomainJoinedComputer();
                    bool isAzureAdJoined = AzureAdIdentityHelper.IsAzureAdJoinedComputer();
                    if (noUserTiles || dontDisplayLastUser || isDomainJoined || isAzureAdJoined)
                    {
                        logger.Info(
                            $"Adding unbound credential (noUserTiles={noUserTiles}, dontDisplayLastUser={dontDisplayLastUser}, isDomainJoined={isDomainJoined}, isAzureAdJoined={isAzureAdJoined})");
                        _credentials.Add(new StandaloneCpCredential(null, null, _cpus, this, false, false, true, false));
                        blankFallbackCount = 1;
                    }
                }
                logger.Info($"SetUserArray completed. FIDO tiles={registeredCount}, password tiles={fallbackCount}, registration tiles={adHocRegCount}, unregistered-info tiles={regTileCount}, master-fallback tiles={masterFallbackCount}, unbound={blankFallbackCount}");
            }
            catch (Exception ex)
            {
                logger.Warn("SetUserArray failed", ex);
            }
            // Exceptions are logged and S_OK is still returned, so LogonUI shows whatever tiles
            // were added before the failure.
            return HRESULT.S_OK;
        }

        /// <summary>Whether the given SID is among the users in the
        /// ICredentialProviderUserArray.</summary>
        private bool IsSidInUserArray(ICredentialProviderUserArray users, string sid)
        {
            // A missing array or SID counts as not enumerated, which makes the remote tile
            // disguised.
            if (users == null || string.IsNullOrEmpty(sid)) return false;
            try
            {
                users.GetCount(out var count);
                for (uint i = 0; i < count; i++)
                {
                    users.GetAt(i, out var usr);
                    if (usr == null) continue;
                    usr.GetSid(out var candidate);
                    // SIDs are compared without regard to case.
                    if (string.Equals(candidate, sid, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure partway through the array also counts as not enumerated.
                logger.Debug($"IsSidInUserArray failed (ignored, treating as not enumerated): {ex.Message}");
            }
            return false;
        }

        public override int GetCredentialCount(out uint pdwCount, out uint pdwDefault, out int pbAutoLogonWithDefault)
        {
            logger.Debug("GetCredentialCount: Start");
            pdwCount = (uint)_credentials.Count;
            // uint.MaxValue is the "no default" value in the log below; it stays so unless a tile
            // requests auto-submit or a remote branch set its flag.
            pdwDefault = uint.MaxValue;
            pbAutoLogonWithDefault = 0;
            // The first tile with a pending auto-submit wins, and it also suppresses the remote
            // default below.
            for (int i = 0; i < _credentials.Count; i++)
            {
                if (_credentials[i].IsPendingAutoSubmit)
                {
                    // Auto-logon path.
                    pdwDefault = (uint)i;
                    pbAutoLogonWithDefault = 1;
                    logger.Info($"GetCredentialCount: auto-logon requested (index={i})");
                    break;
                }
            }

            // On the remote connection path there is a single standalone credential, so fix
            // the default to it.
            if (pbAutoLogonWithDefault == 0)
            {
                // Remote branches produce exactly one tile, so index 0 is that tile; the count
                // check guards against an empty list.
                if (_remoteSingleUser || _remoteManualEntryOnly)
                {
                    if (_credentials.Count > 0)
                    {
                        pdwDefault = 0;
                        logger.Info($"GetCredentialCount: remote default tile fixed " +
                            $"(index=0, manualEntryOnly={_remoteManualEntryOnly}).");
                    }
                }
            }

            logger.Debug($"GetCredentialCount: Finish " +
                $"pdwCount={pdwCount} pdwDefault={(pdwDefault == uint.MaxValue ? "NO_DEFAULT" : pdwDefault.ToString())} pbAutoLogonWithDefault={pbAutoLogonWithDefault}");
            return HRESULT.S_OK;
        }

        public override int GetCredentialAt(uint dwIndex, out ICredentialProviderCredential ppcpc)
        {
            logger.Debug($"GetCredentialAt: dwIndex={dwIndex} count={_credentials.Count}");
            // The cast to uint also makes a count of zero reject every index.
            if (dwIndex >= (uint)_credentials.Count)
            {
                ppcpc = null;
                logger.Warn($"GetCredentialAt: E_INVALIDARG (dwIndex={dwIndex} >= count={_credentials.Count})");
                return HRESULT.E_INVALIDARG;
            }
            ppcpc = _credentials[(int)dwIndex];
            // This logs the credential's type name, not its SID.
            logger.Debug($"GetCredentialAt: returning (sid={_credentials[(int)dwIndex].GetType().Name})");
            return HRESULT.S_OK;
        }

        public override ICredentialProviderCredential CreateCredential(uint dwIndex)
        {
            logger.Debug($"CreateCredential: dwIndex={dwIndex} count={_credentials.Count}");
            if (dwIndex >= (uint)_credentials.Count)
            {
                logger.Warn($"CreateCredential: out of range dwIndex={dwIndex}");
                return null;
            }
            return _credentials[(int)dwIndex];
        }

        /// <summary>
        /// SecureMode: suppress the other CPs and show only StandaloneCp.
        /// </summary>
        public unsafe int Filter(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint dwFlags, Guid* rgclsidProviders, int* rgbAllow, uint cProviders)
        {
            try
            {
                var cfg = Norterel.FidoStandalone.Common.Define.StandaloneSettingDefine.Load();
                // Check() is dereferenced here; a null result throws and ends in E_FAIL from the
                // catch.
                bool licenseOk = Norterel.FidoStandalone.Common.License.LicenseValidator.Check().IsOperational;
                // Secure mode only filters when the license is operational as well, so an expired
                // license leaves the other providers visible.
                bool isSecureMode = cfg.IsCpEnabled && cfg.IsSecureModeEnabled && licenseOk;
                logger.Info($"Filter: cpus={cpus}, cProviders={cProviders}, SecureMode={isSecureMode}, licenseOk={licenseOk}");
                return FilterProviders(cpus, isSecureMode, rgclsidProviders, rgbAllow, cProviders);
            }
            catch (Exception ex)
            {
                logger.Warn("Filter failed", ex);
                return HRESULT.E_FAIL;
            }
        }

        /// <summary>
        /// Filter after its settings and license check: in secure mode only this provider stays
        /// allowed at logon and unlock.
        /// </summary>
        internal unsafe int FilterProviders(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, bool isSecureMode, Guid* rgclsidProviders, int* rgbAllow, uint cProviders)
        {
            try
            {
                // Must equal this class's Guid attribute, otherwise secure mode also hides this
                // provider.
                var standaloneCpGuid = new Guid("C1D2E3F4-A5B6-4789-0A1B-2C3D4E5F6789");
                switch (cpus)
                {
                    case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON:
                    case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION:
                        for (uint i = 0; i < cProviders; i++)
                        {
                            // Outside secure mode rgbAllow is left untouched, so every provider
                            // keeps the state it was passed.
                            if (isSecureMode)
                            {
                                // StandaloneCp only / suppress others.
                                if (standaloneCpGuid.Equals(rgclsidProviders[i]))
                                {
                                    rgbAllow[i] = 1;
                                }
                                else
                                {
                                    rgbAllow[i] = 0;
                                }
                                logger.Debug($"Filter: index={i} guid={rgclsidProviders[i]} allow={rgbAllow[i]}");
                            }
                        }
                        return HRESULT.S_OK;

                    // Change password returns S_OK without touching rgbAllow, so all providers
                    // stay allowed even in secure mode.
                    case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD:
                        // Not suppressed.
                        logger.Info("Filter: CPUS_CHANGE_PASSWORD is not suppressed; allowing the standard CP.");
                        return HRESULT.S_OK;

                    case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI:
                    case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_PLAP:
                        // Do not intervene.
                        return HRESULT.E_NOTIMPL;

                    default:
                        return HRESULT.E_INVALIDARG;
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Filter failed", ex);
                // On failure E_FAIL is returned and rgbAllow may be partly written.
                return HRESULT.E_FAIL;
            }
        }

        // Well-known GUID of the Windows standard PasswordProvider CP.
        private static readonly Guid PasswordProviderGuid =
            new Guid("60b78e88-ead8-445c-9cfd-0b87f74ea6cd");

        // Win32 constants used to unpack the NLA user.
        private const int CRED_PACK_PROTECTED_CREDENTIALS = Constants.AuthenticationBuffersPacking.CRED_PACK_PROTECTED_CREDENTIALS;
        /// <summary>
        /// Win32 ERROR_INSUFFICIENT_BUFFER; the only error that triggers the resize-and-retry in
        /// TryUnpackUserName.
        /// </summary>
        private const int ERROR_INSUFFICIENT_BUFFER = Constants.LastErrorCode.ERROR_INSUFFICIENT_BUFFER;

        /// <summary>
        /// P/Invoke for <c>CredUnPackAuthenticationBuffer</c>, used to unpack the serialization
        /// buffer that an RDP client supplies over NLA.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("credui.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool CredUnPackAuthenticationBuffer(
            int dwFlags,
            System.IntPtr pAuthBuffer,
            int cbAuthBuffer,
            System.Text.StringBuilder pszUserName,
            ref int pcchMaxUserName,
            System.Text.StringBuilder pszDomainName,
            ref int pcchMaxDomainName,
            System.Text.StringBuilder pszPassword,
            ref int pcchMaxPassword);

        /// <summary>
        /// Captures the NLA-authenticated user on the remote path.
        /// Intervenes only when IsCpEnabled is true, the license is operational and
        /// RemoteAccessInfoUtils.IsRemoteAccess is true (RDP / RemoteApp).
        /// In other cases, returns E_NOTIMPL.
        /// </summary>
        public int UpdateRemoteCredential(
            ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcsIn,
            ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcsOut)
        {
            try
            {
                // A fresh remote logon attempt always starts with no captured NLA identity.
                NlaAuthenticatedUser = null;
                NlaCaptureAttempted = false;

                var cfg = Norterel.FidoStandalone.Common.Define.StandaloneSettingDefine.Load();
                bool licenseOk = Norterel.FidoStandalone.Common.License.LicenseValidator.Check().IsOperational;
                if (!cfg.IsCpEnabled || !licenseOk)
                {
                    logger.Info($"UpdateRemoteCredential: not intervening " +
                        $"(IsCpEnabled={cfg.IsCpEnabled}, licenseOk={licenseOk}).");
                    // E_NOTIMPL leaves the incoming serialization to Windows, so nothing is
                    // captured and SetUserArray takes the local path.
                    return HRESULT.E_NOTIMPL;
                }

                if (!RemoteAccessInfoUtils.IsRemoteAccess)
                {
                    logger.Info("UpdateRemoteCredential: not a remote session; not intervening.");
                    return HRESULT.E_NOTIMPL;
                }

                // Capture the user NLA authenticated at this stage so SetUserArray can bind onto
                // its SID. Returning S_OK lets the OS proceed to the CP enumeration phase.
                NlaAuthenticatedUser = TryCaptureNlaUser(ref pcpcsIn);
                // Set even when the capture returns null, which is what switches SetUserArray into
                // the manual-entry-only branch.
                NlaCaptureAttempted = true;
                logger.Info("UpdateRemoteCredential: suppressing NLA auto-logon to force the logon UI on RDP." +
                    (NlaAuthenticatedUser != null ? $" nlaUser sid={NlaAuthenticatedUser.Sid ?? "(unresolved)"}" : " (nla user not captured)"));
                // pcpcsOut is not written before S_OK is returned.
                return HRESULT.S_OK;
            }
            catch (Exception ex)
            {
                logger.Warn("UpdateRemoteCredential failed; not intervening.", ex);
                return HRESULT.E_NOTIMPL;
            }
        }

        /// <summary>
        /// A null instance means no user name was found; a non-null instance with a null SID means
        /// a name was found but not resolved.
        /// </summary>
        internal sealed class NlaConnectionInfo
        {
            /// <summary>SID of the user authenticated at the RDP connection, or <c>null</c> when
            /// the SID could not be resolved.</summary>
            public string Sid;

            /// <summary>Account name (e.g., <c>"DOMAIN\user"</c> or <c>"user@contoso.com"</c>).</summary>
            public string Name;
        }

        /// <summary>
        /// Extracts the user NLA has already authenticated, from the serialization buffer or,
        /// failing that, from the WTS session, and resolves its SID.
        /// </summary>
        private NlaConnectionInfo TryCaptureNlaUser(ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcsIn)
        {
            try
            {
                logger.Info($"NLA capture: clsid={pcpcsIn.clsidCredentialProvider}" +
                    $", authPackage={pcpcsIn.ulAuthenticationPackage}" +
                    $", cbSerialization={pcpcsIn.cbSerialization}" +
                    $", rgbSerialization={(pcpcsIn.rgbSerialization == System.IntPtr.Zero ? "null" : "present")}");

                // Recover the user name from the serialization buffer, then from the WTS session.
                var userName = TryCaptureUserFromBuffer(ref pcpcsIn);
                // The WTS session is only asked when the buffer yields nothing, for example an
                // empty serialization.
                if (string.IsNullOrEmpty(userName))
                {
                    userName = TryCaptureUserFromSession();
                }
                if (string.IsNullOrEmpty(userName))
                {
                    logger.Info("NLA capture: connecting user could not be identified.");
                    return null;
                }

                // Qualify the name for Azure AD joined endpoints before the SID lookup.
                var qualifiedName = Norterel.FidoStandalone.CredentialProvider.Controller.LogonTargetConvention
                    .QualifyForAzureAd(userName);

                // Resolve the SID. Only the SID is allowed to be null; a null SID keeps the tile
                // in its disguised form.
                string sid = null;
                try
                {
                    sid = Norterel.Standalone.Common.Environment.WindowsUserUtils.ConvertAccountToSid(qualifiedName);
                }
                catch (Exception ex)
                {
                    logger.Debug($"NLA capture: name->SID resolution failed for the connecting user (offline?): {ex.Message}");
                }

                // Offline fallback via the local ProfileList.
                if (string.IsNullOrEmpty(sid))
                {
                    try
                    {
                        sid = Norterel.FidoStandalone.Common.Environment.LocalUserEnumerator.ResolveSidByNameOffline(userName);
                        if (!string.IsNullOrEmpty(sid))
                        {
                            logger.Info($"NLA capture: resolved SID via offline ProfileList fallback. sid={sid}");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Debug($"NLA capture: offline ProfileList SID resolution failed (ignored): {ex.Message}");
                    }
                }

                logger.Info($"NLA capture: connecting user resolved. sid={sid ?? "(unresolved)"}");
                // Name is the unqualified name as captured, used as the tile name when Sid is
                // null.
                return new NlaConnectionInfo { Sid = sid, Name = userName };
            }
            catch (Exception ex)
            {
                logger.Debug($"NLA capture failed (ignored): {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Recovers the NLA user name from the serialization WinLogon handed over on the remote path,
        /// unpacking it with <c>CredUnPackAuthenticationBuffer</c>. Anything that fails to unpack
        /// reports no identity instead of guessing.
        /// </summary>
        private string TryCaptureUserFromBuffer(ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcsIn)
        {
            // Either a null pointer or a zero length counts as no credential, and the session
            // lookup is tried next.
            if (pcpcsIn.rgbSerialization == System.IntPtr.Zero || pcpcsIn.cbSerialization == 0)
            {
                logger.Info("NLA capture: empty serialization (no password credential was sent over NLA).");
                return null;
            }

            if (pcpcsIn.clsidCredentialProvider != PasswordProviderGuid)
            {
                logger.Info($"NLA capture: clsid is not the password provider ({pcpcsIn.clsidCredentialProvider}); " +
                    "attempting to unpack anyway.");
            }

            // The uint size is cast to int; the buffer length comes from Windows.
            if (!TryUnpackUserName(pcpcsIn.rgbSerialization, (int)pcpcsIn.cbSerialization,
                out string userName, out string domain))
            {
                // The last Win32 error is read after the helper has returned, so it may not be the
                // error from the final unpack call.
                logger.Info($"NLA capture: CredUnPackAuthenticationBuffer failed (error={System.Runtime.InteropServices.Marshal.GetLastWin32Error()}).");
                return null;
            }

            if (string.IsNullOrEmpty(userName))
            {
                logger.Info("NLA capture: the serialization contained no user name.");
                return null;
            }

            // A marshaled credential string ("@@" prefix) may arrive as the user name.
            // Unmarshal it; one that cannot be unmarshaled is discarded.
            if (userName.StartsWith("@@"))
            {
                if (TryUnmarshalPackedUserName(userName, out string unpackedUserName))
                {
                    logger.Info($"NLA capture: unmarshaled the connecting user from a packed credential. name={unpackedUserName}");
                    userName = unpackedUserName;
                }
                else
                {
                    logger.Info("NLA capture: the unpacked user name is a marshaled credential (\"@@\" prefix) " +
                        "that could not be unmarshaled to a plain account name; discarding.");
                    return null;
                }
            }

            // Fold the separate domain element into the name for the SID lookup.
            if (!userName.Contains(@"\") && !userName.Contains("@") && !string.IsNullOrEmpty(domain))
            {
                return domain + @"\" + userName;
            }
            return userName;
        }

        private string TryCaptureUserFromSession()
        {
            try
            {
                var userName = RemoteAccessInfoUtils.GetCurrentSessionUserName();
                if (string.IsNullOrEmpty(userName))
                {
                    logger.Info("NLA capture: the WTS session carries no user name either.");
                    return null;
                }

                logger.Info($"NLA capture: connecting user taken from the WTS session info. name={userName}");
                return userName;
            }
            catch (Exception ex)
            {
                logger.Debug($"NLA capture: WTS session user lookup failed (ignored): {ex.Message}");
                return null;
            }
        }

        /// <summary>Unpacks the user name NLA packed into an auth buffer,
        /// retrying with buffers resized to the reported lengths if the initial guess was too small.</summary>
        private static bool TryUnpackUserName(System.IntPtr buffer, int size, out string userName, out string domain)
        {
            userName = null;
            domain = null;

            // 256 characters is a first guess; on ERROR_INSUFFICIENT_BUFFER the API reports the
            // needed lengths in the ref counts for the one retry.
            var userNameBuf = new System.Text.StringBuilder(256);
            var domainBuf = new System.Text.StringBuilder(256);
            var passwordBuf = new System.Text.StringBuilder(256);
            int userNameChars = userNameBuf.Capacity;
            int domainChars = domainBuf.Capacity;
            int passwordChars = passwordBuf.Capacity;

            bool isOk = CredUnPackAuthenticationBuffer(
                CRED_PACK_PROTECTED_CREDENTIALS, buffer, size,
                userNameBuf, ref userNameChars, domainBuf, ref domainChars, passwordBuf, ref passwordChars);

            // Only one retry is made; any other error, or a second failure, returns false.
            if (!isOk && System.Runtime.InteropServices.Marshal.GetLastWin32Error() == ERROR_INSUFFICIENT_BUFFER)
            {
                userNameBuf.EnsureCapacity(userNameChars);
                domainBuf.EnsureCapacity(domainChars);
                passwordBuf.EnsureCapacity(passwordChars);
                isOk = CredUnPackAuthenticationBuffer(
                    CRED_PACK_PROTECTED_CREDENTIALS, buffer, size,
                    userNameBuf, ref userNameChars, domainBuf, ref domainChars, passwordBuf, ref passwordChars);
            }

            // The password is not needed; discard it before returning.
            passwordBuf.Clear();

            // Out values stay null on failure, so callers see no identity.
            if (!isOk) return false;
            userName = userNameBuf.ToString();
            domain = domainBuf.ToString();
            return true;
        }

        /// <summary>Win32 structures used to unmarshal a marshaled credential user name.</summary>
        private enum CRED_MARSHAL_TYPE
        {
            /// <summary>
            /// Values match the Win32 CRED_MARSHAL_TYPE enumeration passed back by
            /// CredUnmarshalCredential.
            /// </summary>
            CertCredential = 1,
            UsernameTargetCredential = 2,
            BinaryBlobCredential = 3,
            UsernameForPackedCredentials = 4
        }

        /// <summary>
        /// Only UserName is read, so the struct maps just that leading string pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct USERNAME_TARGET_CREDENTIAL_INFO
        {
            public string UserName;
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool CredUnmarshalCredential(string marshaledCredential,
            out CRED_MARSHAL_TYPE credType, out System.IntPtr credential);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern void CredFree(System.IntPtr buffer);

        /// <summary>
        /// Unmarshals a marshaled credential string and returns its plain user name.
        /// Only the user-name marshal types carry one.
        /// </summary>
        private static bool TryUnmarshalPackedUserName(string marshaled, out string userName)
        {
            userName = null;
            System.IntPtr credential = System.IntPtr.Zero;
            try
            {
                // Both a false result and a null pointer count as failure; the finally block frees
                // only a non-null pointer.
                if (!CredUnmarshalCredential(marshaled, out var credType, out credential) || credential == System.IntPtr.Zero)
                {
                    return false;
                }

                switch (credType)
                {
                    // Only these two types are read as a user name; certificate and binary blob
                    // types return false.
                    case CRED_MARSHAL_TYPE.UsernameTargetCredential:
                    case CRED_MARSHAL_TYPE.UsernameForPackedCredentials:
                        var info = (USERNAME_TARGET_CREDENTIAL_INFO)System.Runtime.InteropServices.Marshal
                            .PtrToStructure(credential, typeof(USERNAME_TARGET_CREDENTIAL_INFO));
                        var name = info.UserName;
                        // A returned user name that is still marshal-shaped, or an empty one,
                        // carries no identity.
                        if (string.IsNullOrEmpty(name) || name.StartsWith("@@"))
                        {
                            return false;
                        }
                        userName = name;
                        return true;
                    default:
                        return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (credential != System.IntPtr.Zero)
                {
                    // Freed in every case where the API returned memory, including the rejected
                    // and exception paths.
                    CredFree(credential);
                }
            }
        }

        /// <summary>
        /// Best-effort check whether the current machine is joined to a domain.
        /// Returns true when an IP DomainName is configured.
        /// </summary>
        private static bool IsDomainJoinedComputer()
        {
            try
            {
                // Any configured DNS domain name counts, so a machine with only a DNS suffix also
                // reports as domain joined and gets the unbound tile.
                var domainName = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
                return !string.IsNullOrEmpty(domainName);
            }
            catch
            {
                // Failure counts as not joined, which only removes one reason to add the unbound
                // tile.
                return false;
            }
        }

        /// <summary>Resolves a SID to an account name. On failure (e.g. while offline),
        /// falls back to a cached name before finally returning the SID itself.</summary>
        private string ResolveAccountName(string sid)
        {
            try
            {
                // A malformed SID string throws here as well and goes through the same cache
                // fallback.
                return new System.Security.Principal.SecurityIdentifier(sid)
                    .Translate(typeof(System.Security.Principal.NTAccount)).Value;
            }
            catch
            {
                // While offline, fall back to the cached name.
                var cachedName = Norterel.FidoStandalone.Common.Store.SidNameCache.Lookup(sid);
                if (!string.IsNullOrEmpty(cachedName))
                {
                    logger.Info($"Resolved SID→account name from offline cache. sid={sid}");
                    return cachedName;
                }

                logger.Warn($"Failed to resolve SID→account name and it is not in the cache either. sid={sid}");
                // Returning the SID itself means a tile is still shown, labelled with the raw SID.
                return sid;
            }
        }

        #endregion
    }
}
