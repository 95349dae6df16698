/*
 * Implements the credential behaviour shared by this program's Windows credential providers:
 * derived classes supply field input, messages and the provider CLSID, and this base class turns
 * them into a serialized logon package. GetSerialization picks one of four paths by state: a saved
 * auto-logon package, a Kerberos change-password request, a local-user interactive unlock logon,
 * or a CredPackAuthenticationBuffer package for other accounts. ReportResult reads the logon
 * outcome and can switch Cpus to change-password, remembering the earlier scenario in saveCpus.
 * After a successful forced change, it sets isAutoLogon so that SetSelected and the next
 * GetSerialization log on with the new password. Many other interface members are stubs for
 * derived classes to override.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using CredProvider.NET.Interop2;

using log4net;

using Vanara.PInvoke;

using Misaria.NorteRel.Common.Util;
using Misaria.NorteRel.Common.Kerberos;


namespace Misaria.NorteRel.CredentialProvider.Common
{
    /// <summary>
    /// Abstract base that implements three credential interfaces, so the host can query any of them
    /// from one object.
    /// </summary>
    public abstract class CredentialProviderCredentialBase: ICredentialProviderCredential2, ICredentialProviderCredential, ICredentialProviderCredentialWithFieldOptions
    {
        /// <summary>
        /// The current usage scenario; ReportResult may switch it to CPUS_CHANGE_PASSWORD, and
        /// GetSerialization branches on it.
        /// </summary>
        public _CREDENTIAL_PROVIDER_USAGE_SCENARIO Cpus { get; set; }
        public ICredentialProviderCredentialEvents? Events { get; set; }
        /// <summary>
        /// Selects the local-user path in GetSerialization when that call is neither an auto-logon
        /// nor a password change.
        /// </summary>
        public bool IsLocalUser { get; set; }

        /// <summary>
        /// In this class it is set only by ReportResult, after a forced password change succeeds;
        /// SetSelected and GetSerialization read it.
        /// </summary>
        protected bool isAutoLogon;
        /// <summary>
        /// Holds the scenario in force before ReportResult switched Cpus and equals Cpus until
        /// then; a value other than CPUS_CHANGE_PASSWORD marks the current change as forced rather
        /// than native.
        /// </summary>
        private _CREDENTIAL_PROVIDER_USAGE_SCENARIO saveCpus;
        /// <summary>
        /// Logon package for the original scenario carrying the new password; the change-password
        /// branch builds it, and the next auto-logon call packs it.
        /// </summary>
        private KERB_INTERACTIVE_UNLOCK_LOGON autoLogonKIUL;

        protected ILog logger;

        public CredentialProviderCredentialBase() { }
        /// <summary>
        /// Cpus and saveCpus both start at the given scenario, so no switch is recorded yet.
        /// </summary>
        public CredentialProviderCredentialBase(_CREDENTIAL_PROVIDER_USAGE_SCENARIO Cpus, ILog logger) : this()
        {
            this.Cpus = Cpus;
            this.saveCpus = Cpus;
            this.logger = logger;
            logger.Info("CredentialProviderCredentialBase is created.");
        }
        /// <summary>
        /// Keeps an extra COM reference on the current events sink: the old sink is released before
        /// the new one gets AddRef, and passing the same sink again changes nothing.
        /// </summary>
        public virtual int Advise(ICredentialProviderCredentialEvents pcpce)
        {
            if (Events != pcpce)
            {
                if (Events != null)
                {
                    Marshal.Release(Marshal.GetIUnknownForObject(Events));
                }
                Events = pcpce;
                Marshal.AddRef(Marshal.GetIUnknownForObject(Events));
            }

            return HRESULT.S_OK;
        }

        /// <summary>
        /// Releases the reference taken in Advise and clears Events, so a second call does nothing.
        /// </summary>
        public virtual int UnAdvise()
        {
            if (Events != null)
            {
                Marshal.Release(Marshal.GetIUnknownForObject(Events));
                Events = null;
            }
            return HRESULT.S_OK;
        }

        /// <summary>
        /// Reports auto-logon to the host while isAutoLogon is set, so after a successful forced
        /// password change the host requests serialization without further input.
        /// </summary>
        public virtual int SetSelected(out int pbAutoLogon)
        {
            pbAutoLogon = isAutoLogon ? 1 : 0;
            logger.Debug($"pbAutoLogon={pbAutoLogon}  isAutoLogon={isAutoLogon}");
            return HRESULT.S_OK;
        }

        public virtual int SetDeselected()
        {
            return HRESULT.E_NOTIMPL;
        }

        /// <summary>
        /// By default it reports every field as hidden and returns E_FAIL; derived classes override
        /// it for the fields they expose.
        /// </summary>
        public virtual int GetFieldState(uint dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis)
        {
            pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
            pcpfis = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE;
            return HRESULT.E_FAIL;
        }
        /// <summary>
        /// This getter and the field getters and setters below return E_NOTIMPL with empty out
        /// values until a derived class overrides them.
        /// </summary>
        public virtual int GetStringValue(uint dwFieldID, out string ppsz)
        {
            ppsz = null!;
            return HRESULT.E_NOTIMPL;
        }

        public virtual int GetBitmapValue(uint dwFieldID, out IntPtr phbmp)
        {
            phbmp = IntPtr.Zero;
            return HRESULT.E_NOTIMPL;
        }

        public virtual int GetCheckboxValue(uint dwFieldID, out int pbChecked, out string ppszLabel)
        {
            pbChecked = 0;
            ppszLabel = null!;
            return HRESULT.E_NOTIMPL;
        }

        public virtual int GetSubmitButtonValue(uint dwFieldID, out uint pdwAdjacentTo)
        {
            pdwAdjacentTo = 0;
            return HRESULT.E_NOTIMPL;
        }

        public virtual int GetComboBoxValueCount(uint dwFieldID, out uint pcItems, out uint pdwSelectedItem)
        {
            pcItems = 0;
            pdwSelectedItem = 0;
            return HRESULT.E_NOTIMPL;
        }

        public virtual int GetComboBoxValueAt(uint dwFieldID, uint dwItem, out string ppszItem)
        {
            ppszItem = null!;
            return HRESULT.E_NOTIMPL;
        }

        public virtual int SetStringValue(uint dwFieldID, string psz)
        {
            return HRESULT.E_NOTIMPL;
        }

        public virtual int SetCheckboxValue(uint dwFieldID, int bChecked)
        {
            return HRESULT.E_NOTIMPL;
        }

        public virtual int SetComboBoxSelectedValue(uint dwFieldID, uint dwSelectedItem)
        {
            return HRESULT.E_NOTIMPL;
        }

        public virtual int CommandLinkClicked(uint dwFieldID)
        {
            return HRESULT.E_NOTIMPL;
        }

        /// <summary>
        /// Input sources for GetSerialization: the account name and password are read on every
        /// call, while the old, new and confirm passwords are read only in the change-password
        /// branch, where null becomes an empty string.
        /// </summary>
        protected abstract string GetInputAccountName();

        protected abstract string GetInputPassword();

        protected abstract string GetInputOldPassword();

        protected abstract string GetInputNewPassword();

        protected abstract string GetInputConfirmPassword();

        /// <summary>
        /// The CLSID placed in the serialization, so the host knows which provider produced it.
        /// </summary>
        protected abstract Guid GetGUID();

        protected abstract string MessageNewPasswordUnmatch { get; }

        /// <summary>
        /// Text that ReportResult shows during unlock on older systems when the password has
        /// expired and the scenario is not switched.
        /// </summary>
        protected abstract string MessagePasswordExpiredAndSelectUser { get; }

        /// <summary>
        /// Produces the name that GetSerialization splits at a backslash into domain and user;
        /// derived classes may override it.
        /// </summary>
        protected virtual string GetAccountFullName(string inputAccountName)
        {
            return LocalAccountHelper.GetAccountFullName(inputAccountName);
        }

        public virtual int GetSerialization(
                                out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr,
                                out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs,
                                out string ppszOptionalStatusText,
                                out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            logger.Debug("GetSerialization...start");
            // Tracks the CoTaskMem blocks made through alloc so the finally block can free them if
            // serialization fails; on success they stay with the host through rgbSerialization.
            List<nint> releasePtrList = new List<nint>();
            nint alloc(int size)
            {
                var allcoPtr = Marshal.AllocCoTaskMem(size);
                releasePtrList.Add(allcoPtr);
                return allcoPtr;
            }
            // Starts at S_FALSE; only a path that sets S_OK reaches the auth-package lookup and a
            // finished response.
            int result = HRESULT.S_FALSE;
            try
            {
                // These defaults mean "no credential, not finished", so any path that does not
                // reach S_OK leaves the host waiting for more input.
                pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
                pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION
                {
                    ulAuthenticationPackage = 0,
                    clsidCredentialProvider = GetGUID()
                };
                ppszOptionalStatusText = null!;
                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;

                // get account information
                string userName = GetAccountFullName(GetInputAccountName());
                string password = GetInputPassword();

                // Splits at the first backslash only: CORP\alice gives domain CORP and user alice,
                // alice gives an empty domain and user alice, and a\b\c gives domain a and user
                // b\c.
                string[] userArray = userName.Split(new char[] { '\\' }, 2);
                string domain = userArray.Length > 1 ? userArray[0] : "";
                string user = userArray.Length > 1 ? userArray[1] : userArray[0];
                logger.Debug($"userName={userName} domain={domain} user={user}");

                // Auto-logon is tested first, so the package built during the password change is
                // sent even while Cpus still reads CPUS_CHANGE_PASSWORD.
                if (isAutoLogon)
                {
                    logger.Debug($"auto logon.");

                    // unlock
                    result = KerberosHelper.KerbInteractiveUnlockLogonPack(ref autoLogonKIUL,
                                                                           out pcpcs.rgbSerialization,
                                                                           out pcpcs.cbSerialization);
                    logger.Debug($"autoLogon :: KerbInteractiveUnlockLogonPack result={result}");

                }
                else if (this.Cpus == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD)
                {
                    // change the password
                    logger.Debug($"change password.");

                    // get information
                    string oldPassowrd = GetInputOldPassword() ?? "";
                    string newPassword = GetInputNewPassword() ?? "";
                    string confirmPassword = GetInputConfirmPassword() ?? "";

                    // check
                    if (!newPassword.Equals(confirmPassword))
                    {
                        ppszOptionalStatusText = this.MessageNewPasswordUnmatch;
                        pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
                        pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                        return HRESULT.S_FALSE;
                    }

                    // build the request with information
                    try
                    {
                        KERB_CHANGEPASSWORD_REQUEST req = new KERB_CHANGEPASSWORD_REQUEST
                        {
                            MessageType = KERB_PROTOCOL_MESSAGE_TYPE.KerbChangePasswordMessage,
                            DomainName = new UnicodeString(domain),
                            AccountName = new UnicodeString(user),
                            OldPassword = new UnicodeString(oldPassowrd),
                            NewPassword = new UnicodeString(newPassword),
                            Impersonating = 0
                        };
                        logger.Debug($"domain={domain} user={user}");

                        // to pack
                        result = KerberosHelper.KerbChangePasswordPack(ref req,
                                                                          out pcpcs.rgbSerialization,
                                                                          out pcpcs.cbSerialization);
                    }
                    catch (Exception ex)
                    {
                        // Any exception while building or packing the request becomes E_FAIL
                        // instead of reaching the host.
                        result = HRESULT.E_FAIL;
                        logger.Error(ex.Message, ex);
                    }
                    logger.Debug($"KerbChangePasswordPack result={result}");
                    if (result == HRESULT.S_OK)
                    {
                        // Runs only when ReportResult switched the scenario: the new password is
                        // prepared for the original scenario and kept in autoLogonKIUL. A failure
                        // here sets E_FAIL, so the change request packed above is not returned as
                        // finished.
                        if (saveCpus != _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD)
                        {
                            try
                            {
                                result = KerberosHelper.ProtectIfNecessaryAndCopyPassword(newPassword, saveCpus, out string pwd);
                                if (result != HRESULT.S_OK)
                                {
                                    throw new Exception("do not password protected. HRESULT:" + result);
                                }

                                autoLogonKIUL = new KERB_INTERACTIVE_UNLOCK_LOGON(domain, user, pwd, saveCpus);
                            }
                            catch (Exception ex)
                            {
                                result = HRESULT.E_FAIL;
                                logger.Error(ex.Message, ex);
                            }
                            logger.Debug($"make the autoLogonKIUL : result = {result}");
                        }

                    }
                    else
                    {
                        logger.Warn($"KerbChangePasswordPack bad oparation : result = {result}");
                    }

                }
                else
                {

                    // Local users get a Kerberos interactive unlock logon package, built from the
                    // processed password for the current scenario.
                    if (IsLocalUser)
                    {
                        logger.Debug($"IsLocalUser = {IsLocalUser}");

                        try
                        {
                            result = KerberosHelper.ProtectIfNecessaryAndCopyPassword(password,
                                                                                     Cpus,
                                                                                     out string outPassword);
                            // A non-S_OK result is thrown, so the catch below maps it to E_FAIL.
                            if (result != HRESULT.S_OK)
                            {
                                throw new Exception("do not password protected. HRESULT:" + result);
                            }

                            var kiul = new KERB_INTERACTIVE_UNLOCK_LOGON(domain,
                                                                            user,
                                                                            outPassword,
                                                                            Cpus);

                            result = KerberosHelper.KerbInteractiveUnlockLogonPack(ref kiul,
                                                                                    out pcpcs.rgbSerialization,
                                                                                    out pcpcs.cbSerialization);
                        }
                        catch (Exception ex)
                        {
                            result = HRESULT.E_FAIL;
                            logger.Error(ex.Message, ex);
                        }

                    }
                    else
                    {
                        logger.Debug($"not local user.");
                        // An empty or null password is replaced by a fixed text repeated three
                        // times, so the packed buffer never carries an empty password.
                        if (String.IsNullOrEmpty(password))
                        {
                            string NewLine = "\n";
                            string forfailedInformation = $"{NewLine}GetSerialization is failed.{NewLine}This password is for fail LogonUI.exe.{NewLine}";
                            password += forfailedInformation + forfailedInformation + forfailedInformation;
                        }
                        const int dwFlags = Constants.AuthenticationBuffersPacking.CRED_PACK_PROTECTED_CREDENTIALS | Constants.AuthenticationBuffersPacking.CRED_PACK_ID_PROVIDER_CREDENTIALS;
                        const int ERROR_INSUFFICIENT_BUFFER = Constants.LastErrorCode.ERROR_INSUFFICIENT_BUFFER;
                        // Two-call sizing: the first call passes no buffer, is expected to fail
                        // with ERROR_INSUFFICIENT_BUFFER, and writes the needed size into
                        // cbSerialization. Any other outcome leaves result at S_FALSE.
                        if (!KerberosHelper.CredPackAuthenticationBuffer(dwFlags, userName, password, IntPtr.Zero, ref pcpcs.cbSerialization))
                        {
                            if (Marshal.GetLastWin32Error() == ERROR_INSUFFICIENT_BUFFER)
                            {
                                logger.Debug($"Retrieve the authentication buffer. bufferSize:{pcpcs.cbSerialization}");
                                // Allocated through alloc, so the block is freed if a later step
                                // fails.
                                pcpcs.rgbSerialization = alloc((int)pcpcs.cbSerialization);
                                if (KerberosHelper.CredPackAuthenticationBuffer(dwFlags,
                                                                                userName,
                                                                                password,
                                                                                pcpcs.rgbSerialization,
                                                                                ref pcpcs.cbSerialization))
                                {
                                    logger.Debug("CredPackAuthenticationBuffer successed.");
                                    result = HRESULT.S_OK;
                                }
                                else
                                {
                                    logger.Debug($"CredPackAuthenticationBuffer failed. LastError:{Marshal.GetLastWin32Error()}");
                                }
                            }
                        }
                    }
                }
                // Every successful path also needs the Negotiate package id; only then is the
                // response set to finished.
                if (result == HRESULT.S_OK)
                {
                    result = KerberosHelper.RetrieveNegotiateAuthPackage(out uint ulAuthPackage);
                    if (result == HRESULT.S_OK)
                    {
                        logger.Debug($"RetrieveNegotiateAuthPackage successed.");
                        pcpcs.ulAuthenticationPackage = ulAuthPackage;
                        pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;
                        logger.Debug($"ulAuthPackage = {ulAuthPackage} : pcpgsr = {pcpgsr}");
                    }
                    else
                    {
                        logger.Debug($"RetrieveNegotiateAuthPackage failed.");
                    }
                }
                logger.Debug($"result = {result} : pcpgsr = {pcpgsr}");
                return result;
            }
            finally
            {
                // On success the blocks stay allocated, because the serialization handed to the
                // host points at them.
                if (result != HRESULT.S_OK)
                {
                    foreach (var ptr in releasePtrList)
                    {
                        Marshal.FreeCoTaskMem(ptr);
                    }
                }
            }
        }

        /// <summary>
        /// True exactly when GetSerialization would take the auto-logon or change-password branch
        /// instead of the local or non-local packing paths.
        /// </summary>
        protected bool CheckSkipExpandSerialization()
        {
            return this.isAutoLogon || this.Cpus == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD;
        }

        public virtual int ReportResult(
                                        int ntsStatus,
                                        int ntsSubstatus,
                                        out string ppszOptionalStatusText,
                                        out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            // NTSTATUS codes stored as signed ints; unchecked lets the 0xC... values fit in an
            // int.
            const int STATUS_PASSWORD_MUST_CHANGE = unchecked((int)0xC0000224);
            const int STATUS_ACCOUNT_RESTRICTION = unchecked((int)0xC000006E);
            const int STATUS_PASSWORD_EXPIRED = unchecked((int)0xC0000071);

            ppszOptionalStatusText = null!;
            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;

            // Cleared on every report and set only when a forced change (saveCpus is not
            // CPUS_CHANGE_PASSWORD but Cpus is) ends with both statuses 0; that drives logon with
            // the new password on the next selection.
            isAutoLogon = false;
            if (this.saveCpus != _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD && 
                this.Cpus == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD &&
                ntsStatus == 0x00000000 && ntsSubstatus == 0x00000000)
            {
                isAutoLogon = true;
            }
            logger.Debug($"Cpus:{Cpus} ntsStatus: {ntsStatus}; ntsSubstatus: {ntsSubstatus}");

            // Password-must-change with substatus 0, or account-restriction with substatus
            // password-expired, means the password must change before logon; && binds tighter than
            // ||, which gives exactly these two pairs.
            if (STATUS_PASSWORD_MUST_CHANGE == ntsStatus &&  ntsSubstatus == 0x00000000 ||
                STATUS_ACCOUNT_RESTRICTION == ntsStatus && STATUS_PASSWORD_EXPIRED == ntsSubstatus)
            {
                // Switches when the OS major version is 10 or higher (with a non-negative minor)
                // or the scenario is logon; if Cpus is already CPUS_CHANGE_PASSWORD, this also
                // copies that value into saveCpus, which turns off the later auto-logon.
                if ((Environment.OSVersion.Version.Major >= 10 && Environment.OSVersion.Version.Minor >= 0) ||
                     this.Cpus == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON)
                {
                    this.saveCpus = this.Cpus;
                    // After O/S logon when password is expired, this is going to 
                    // succeed but come back with an expired password status
                    this.Cpus = _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD;
                }
                else
                {
                    // Otherwise Cpus stays the same, and only during unlock is a message shown
                    // asking the user to select the account.
                    if (this.Cpus == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION)
                    {
                        ppszOptionalStatusText = this.MessagePasswordExpiredAndSelectUser;
                    }
                }
            }

            // Always returns S_OK; the outcome is carried by the state changes and the status
            // text.
            return HRESULT.S_OK;
        }

        /// <summary>
        /// Default for ICredentialProviderCredential2: it returns E_NOTIMPL and supplies no SID.
        /// </summary>
        public virtual int GetUserSid(out string sid)
        {
            sid = null!;
            return HRESULT.E_NOTIMPL;
        }

        /// <summary>
        /// Default returns CPCFO_NONE with E_FAIL for every field unless a derived class overrides
        /// it.
        /// </summary>
        public virtual int GetFieldOptions(uint fieldID, out CREDENTIAL_PROVIDER_CREDENTIAL_FIELD_OPTIONS options)
        {
            options = CREDENTIAL_PROVIDER_CREDENTIAL_FIELD_OPTIONS.CPCFO_NONE;
            return HRESULT.E_FAIL;
        }
    }
}
