/*
 * Wraps the native Windows WebAuthn API so that a registration (make credential) or authentication
 * (get assertion) request can be made from managed code and cancelled from another thread. Each
 * public request method runs its synchronous counterpart on a background worker thread. The
 * calling thread meanwhile waits on interfaceLockObj with Monitor.Wait and is woken when the
 * worker finishes or when CancelCurrentOperation is called. The synchronous registration path
 * packs managed inputs into pinned buffers and native strings, and brackets the native call with
 * BeginApiCall and EndApiCall so a cancellation id is recorded; it then copies the native result
 * into managed objects and frees it. Two lock-and-flag sets are shared: interfaceLockObj guards
 * the one-request-at-a-time state and the cancel flags, and apiLockObj guards the id and running
 * flag of the native call. Failed HRESULTs become typed exceptions through ThrowIfNotOk.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO;

using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Networking.WindowsWebServices;

namespace Misaria.Norterel.WinWebAuthnApi
{
    /// <summary>
    /// Windows WebAuthn API
    /// </summary>
    public static partial class WinWebAuthn
    {
        // const
        private const int WEBAUTHN_API_CURRENT_VERSION = 7;
        private const int WEBAUTHN_AUTHENTICATOR_GET_ASSERTION_OPTIONS_CURRENT_VERSION = 6;
        /// <summary>
        /// Written to dwVersion of the make-credential options structure; the client data, RP and
        /// user versions below are written to dwVersion of their own structures in the same way.
        /// </summary>
        private const int WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS_CURRENT_VERSION = 5;
        private const uint WEBAUTHN_AUTHENTICATOR_HMAC_SECRET_VALUES_FLAG = 0x00100000;
        private const uint WEBAUTHN_CLIENT_DATA_CURRENT_VERSION = 1;
        private const uint WEBAUTHN_ASSERTION_HMAC_SECRET_SUPPORT_VERSION = 3;
        private const uint WEBAUTHN_RP_ENTITY_INFORMATION_CURRENT_VERSION = 1;
        private const uint WEBAUTHN_USER_ENTITY_INFORMATION_CURRENT_VERSION = 1;
        // for Transports
        private const uint WEBAUTHN_CREDENTIAL_EX_CURRENT_VERSION = 1;
        // for Extensions
        private const uint WEBAUTHN_LARGE_BLOB_SUPPORT_NONE = 0;
        // for WinWebAuthnException
        private const int NTE_USER_CANCELLED = unchecked((int)0x80090036);
        /// <summary>
        /// HRESULT values that ThrowIfNotOk maps to specific exception types; unchecked is needed
        /// because, read as unsigned hex literals, these values exceed int.MaxValue.
        /// </summary>
        private const int NTE_EXISTS = unchecked((int)0x8009000F);
        private const int RPC_E_ACCESS_DENIED = unchecked((int)0x8001011B);
        private const int ERROR_CANCELLED = unchecked((int)0x800704C7);
        private const int ERROR_IO_INCOMPLETE = unchecked((int)0x800703E4);
        private const int NTE_NOT_SUPPORTED = unchecked((int)0x80090029);

        // for the cancel operation
        private static Guid currentCancellationId = Guid.Empty;
        /// <summary>
        /// True from BeginApiCall to EndApiCall, i.e. while a worker is inside the native call; it
        /// can outlive the public request that started it.
        /// </summary>
        private static bool apiRunning = false;
        /// <summary>
        /// Guards currentCancellationId and apiRunning together.
        /// </summary>
        private static readonly object apiLockObj = new object();

        // for the asynchronous operation
        private static bool interfaceRunning = false;
        /// <summary>
        /// Set by CancelCurrentOperation and reset at the start of each request.
        /// </summary>
        private static bool interfaceCancelled = false;
        /// <summary>
        /// Set only by a forced cancel; it matters only for a wait made with waitUiClosed.
        /// </summary>
        private static bool interfaceCancelledForce = false;
        /// <summary>
        /// Serves both as the lock for the interface flags and as the monitor on which the caller
        /// waits and is pulsed.
        /// </summary>
        private static readonly object interfaceLockObj = new object();


        /// <summary>
        /// Asynchronously requests authentication to the authenticator.
        /// Use CancelCurrentOperation cancel operation.
        /// Use waitUiClosed period until dialogs are closed after CancelCurrentOperation, if it is specified.
        /// </summary>
        public static WinWebAuthnAssertion AuthenticatorGetAssertion(IntPtr hwnd, string rpId, WinWebAuthnClientData clientData, WinWebAuthnGetAssertionOptions options, bool waitUiClosed = false)
        {
            // State shared between the caller and the worker lambda through closure capture. The
            // worker sets result or failedCause before it sets threadFinished under the lock, so
            // the caller reads them only after seeing that flag.
            WinWebAuthnAssertion result = null;
            bool threadFinished = false;
            // Set once the caller stops waiting, so the worker can skip its pulse when nobody is
            // waiting any more.
            bool processFinished = false;
            Exception failedCause = null;
            // Worker body. Any exception is captured rather than left to escape, because an
            // exception on another thread cannot be caught by the caller; the finally marks
            // completion and wakes the waiting caller.
            Action action = () =>
            {
                try
                {
                    result = _AuthenticatorGetAssertion(hwnd, rpId, clientData, options);
                }
                catch (Exception e)
                {
                    failedCause = e;
                }
                finally
                {
                    lock (interfaceLockObj)
                    {
                        // Notify end of requests
                        threadFinished = true;
                        // PulseAll is skipped once the caller has already given up waiting, for
                        // example after a cancel.
                        if (!processFinished)
                        {
                            Monitor.PulseAll(interfaceLockObj);
                        }
                    }
                }
            };
            // The whole check, start and wait sequence runs under interfaceLockObj. Monitor.Wait
            // releases that lock while waiting, which is what lets the worker's finally block and
            // CancelCurrentOperation enter.
            lock (interfaceLockObj)
            {
                // A second caller gets WinWebAuthnAlreadyRunningException without touching the
                // flags of the running request.
                if (interfaceRunning)
                {
                    throw new WinWebAuthnAlreadyRunningException("Already running.");
                }
                interfaceRunning = true;
                // The cancel flags are reset for each call, so a CancelCurrentOperation made while
                // nothing was running does not cancel the next request.
                interfaceCancelled = false;
                interfaceCancelledForce = false;
                try
                {
                    // Runs on a background thread, so a worker still blocked in the native call
                    // does not keep the process alive after the caller has returned.
                    new System.Threading.Thread(new System.Threading.ThreadStart(action)) { IsBackground = true }.Start();
                    // Tracing the condition: with waitUiClosed false, any cancel ends the wait at
                    // once. With waitUiClosed true and CancelCurrentOperation(false), the second
                    // term stays true, so the caller keeps waiting until the worker returns.
                    // CancelCurrentOperation(true) sets interfaceCancelledForce and ends the wait
                    // immediately. The condition is re-checked after every wake.
                    while (!threadFinished && (!interfaceCancelled || ((true == waitUiClosed) && !interfaceCancelledForce)))
                    {
                        Monitor.Wait(interfaceLockObj);
                    }
                    // From here on the worker will not pulse, and the caller's outcome is fixed
                    // even if the worker finishes later.
                    processFinished = true;
                    // A cancel takes precedence. Even if the worker completed successfully before
                    // the caller woke, the call throws WinWebAuthnCancelCalledException and the
                    // result is discarded.
                    if (interfaceCancelled)
                    {
                        throw new WinWebAuthnCancelCalledException("Process is cancelled.");
                    }
                    else if (failedCause != null)
                    {
                        // Rethrows the worker's exception object on the calling thread, for
                        // example a WinWebAuthnUserCancelledException from ThrowIfNotOk.
                        throw failedCause;
                    }
                    else
                    {
                        return result;
                    }
                }
                finally
                {
                    // Cleared even when the worker is still inside the native call after a cancel.
                    // A new request can then start, but BeginApiCall refuses its native call until
                    // the old worker reaches EndApiCall.
                    interfaceRunning = false;
                }
            }
        }

        /// <summary>
        /// Asynchronously (on another thread) request registration to the authenticator.
        /// Use CancelCurrentOperation cancel operation.
        /// </summary>
        public static WinWebAuthnCredentialAttestation AuthenticatorMakeCredential(IntPtr hwnd, WinWebAuthnRpEntityInfo rpInfo, WinWebAuthnUserEntityInfo userInfo, WinWebAuthnCredentialParameter[] credParams, WinWebAuthnClientData clientData, WinWebAuthnMakeCredentialOptions options)
        {
            WinWebAuthnCredentialAttestation result = null;
            bool threadFinished = false;
            bool processFinished = false;
            Exception failedCause = null;
            Action action = () =>
            {
                try
                {
                    result = _AuthenticatorMakeCredential(hwnd, rpInfo, userInfo, credParams, clientData, options);
                }
                catch (Exception e)
                {
                    failedCause = e;
                }
                finally
                {
                    lock (interfaceLockObj)
                    {
                        // Notify end of requests
                        threadFinished = true;
                        if (!processFinished)
                        {
                            Monitor.PulseAll(interfaceLockObj);
                        }
                    }
                }
            };
            lock (interfaceLockObj)
            {
                if (interfaceRunning)
                {
                    throw new WinWebAuthnAlreadyRunningException("Already running.");
                }
                interfaceRunning = true;
                interfaceCancelled = false;
                interfaceCancelledForce = false;
                try
                {
                    new System.Threading.Thread(new System.Threading.ThreadStart(action)) { IsBackground = true }.Start();
                    // There is no waitUiClosed option here, so any CancelCurrentOperation, forced
                    // or not, ends the wait immediately.
                    while (!threadFinished && !interfaceCancelled)
                    {
                        Monitor.Wait(interfaceLockObj);
                    }
                    processFinished = true;
                    if (interfaceCancelled)
                    {
                        throw new WinWebAuthnCancelCalledException("Process is cancelled.");
                    }
                    else if (failedCause != null)
                    {
                        throw failedCause;
                    }
                    else
                    {
                        return result;
                    }
                }
                finally
                {
                    interfaceRunning = false;
                }
            }
        }

        /// <summary>
        /// Synchronously executes registration request processing with the authenticator.
        /// </summary>
        public unsafe static WinWebAuthnCredentialAttestation _AuthenticatorMakeCredential(IntPtr hwnd, WinWebAuthnRpEntityInfo rpInfo, WinWebAuthnUserEntityInfo userInfo, WinWebAuthnCredentialParameter[] credParams, WinWebAuthnClientData clientData, WinWebAuthnMakeCredentialOptions options)
        {
            // No flag is ever added, so dwFlags is always passed as 0.
            uint strct_pFlags = 0;

            // Create a buffer of memory to contain the entire variable-length structure in a contiguous block of memory.
            var bufStream = new System.IO.MemoryStream();
            // Running offset into bufStream; bufWrite returns the offset at which its input
            // starts. For example, a 16-byte id written first gets offset 0 and moves bufPtr to
            // 16, and a 4-byte extension written next gets offset 16 and moves bufPtr to 20.
            // Offsets rather than pointers are kept because the bytes are pinned only after all
            // writes.
            uint bufPtr = 0;
            Func<byte[], uint> bufWrite = (byte[] input) =>
            {
                uint result = bufPtr;
                // Write data and update the address
                bufStream.Write(input, 0, input.Length);
                bufPtr += (uint)input.Length;
                return result;
            };
            
            // Get the length of the list of excluded credentials specified by WinWebAuthnMakeCredentialOptions.
            uint credentialListLength = (uint)(options.CredentialList == null ? 0 : options.CredentialList.Length);
            // Address for Id of the list of excluded credentials in the buffer
            var idBufAddrList = new uint[credentialListLength];
            // pwszCredentialType of the list of excluded credentials
            var credentialsTypeList = new IntPtr[credentialListLength];
            // These arrays run parallel to options.CredentialList: idBufAddrList holds buffer
            // offsets of the ids, credentialsTypeList the native type strings and credentials the
            // native structures. A null CredentialList gives length 0, so all three are empty;
            // Extensions is handled the same way.
            var credentials = new WEBAUTHN_CREDENTIAL_EX[credentialListLength];

            // Get the length of the list of extensions specified by WinWebAuthnMakeCredentialOptions
            uint extensionListLength = (uint)(options.Extensions == null ? 0 : options.Extensions.Length);
            // Extension list
            var extensions = new WEBAUTHN_EXTENSION[extensionListLength];
            // Address for identifier of the list of extensions in the buffer
            var extensionIdentifierBufAddrList = new IntPtr[extensionListLength];
            // Address for pvExtension of the list of extensions in the buffer
            var extensionBufAddrList = new uint[extensionListLength];

            // Get the length of the list of credential parameters
            uint credParamsLength = (uint)credParams.Length;
            // These arrays run parallel to credParams, whose Length is read directly, so
            // credParams must not be null.
            var convCredParams = new WEBAUTHN_COSE_CREDENTIAL_PARAMETER[credParamsLength];
            var credParamsCredElementTypeList = new IntPtr[credParamsLength];

            // Everything from here on is inside the try, so the finally frees whichever native
            // strings were already allocated, even if a null entry throws halfway through a loop.
            try
            {
                // To allocate to the buffer, store variable-length data and pointer to it in advance
                {
                    // Credentials
                    for (int i = 0; i < credentialListLength; i++)
                    {
                        WEBAUTHN_CREDENTIAL_EX credential = default;
                        var src = options.CredentialList[i];
                        // A null entry throws with its index. Strings allocated for earlier
                        // entries are still freed by the finally, and slots not yet reached stay
                        // IntPtr.Zero and are skipped.
                        if (src == null)
                            throw new System.NullReferenceException($"options.CredentialList[{i}] is null.");

                        // Set dwVersion
                        credential.dwVersion = WEBAUTHN_CREDENTIAL_EX_CURRENT_VERSION;
                        // Set pbId and cbId
                        credential.cbId = (uint)src.Id.Length;
                        // Only the offset is recorded here; pbId is filled in once the buffer is
                        // pinned.
                        idBufAddrList[i] = bufWrite(src.Id);
                        // Set pwszCredentialType
                        credentialsTypeList[i] = Marshal.StringToHGlobalUni(WinWebAuthnPublicKeyCredentialTypeExt.GetName(src.CredentialType));
                        unsafe
                        {
                            // Points into unmanaged memory from StringToHGlobalUni, which does not
                            // move, so no fixed is needed; it stays valid until FreeHGlobalAll in
                            // the finally.
                            credential.pwszCredentialType = new PCWSTR((char*)(void*)credentialsTypeList[i]);
                        }
                        // Set ( dwTransports )
                        if (src is WinWebAuthnCredentialEx srcEx)
                        {
                            // Only WinWebAuthnCredentialEx carries transports; a plain credential
                            // sends 0.
                            credential.dwTransports = (uint)srcEx.Transports;
                        }
                        else
                        {
                            credential.dwTransports = 0;
                        }
                        // Store it in the list
                        credentials[i] = credential;
                    }
                    // Extension
                    for (int i = 0; i < extensionListLength; i++)
                    {
                        WEBAUTHN_EXTENSION extension = default;
                        var src = options.Extensions[i];
                        if( src == null)
                            throw new System.NullReferenceException($"options.Extensions[{i}] is null.");

                        // Store Extension Identifier
                        extensionIdentifierBufAddrList[i] = Marshal.StringToHGlobalUni(src.ExtensionIdentifier);
                        unsafe
                        {
                            extension.pwszExtensionIdentifier = new PCWSTR((char*)(void*)extensionIdentifierBufAddrList[i]);
                        }
                        // Set length of Extension
                        extension.cbExtension = (uint)( src.Extension.Length);
                        // Store Extension
                        extensionBufAddrList[i] = bufWrite(src.Extension);
                        // Store it in the list
                        extensions[i] = extension;
                    }
                    // Credential parameters
                    for (int i = 0; i < credParamsLength; i++)
                    {
                        convCredParams[i].dwVersion = 7;
                        convCredParams[i].lAlg = (int)credParams[i].Alg;
                        // Each credential parameter gets its own native type-name string, which is
                        // freed with the others in the finally.
                        credParamsCredElementTypeList[i] = Marshal.StringToHGlobalUni(WinWebAuthnPublicKeyCredentialTypeExt.GetName(credParams[i].CredentialType));
                        unsafe
                        {
                            convCredParams[i].pwszCredentialType = new Windows.Win32.Foundation.PCWSTR((char*)(void*)credParamsCredElementTypeList[i]);
                        }
                    }
                }
                // ToArray copies the stream into one array, which is pinned for the rest of the
                // call. Each stored offset is added to that base to give the real pbId and
                // pvExtension pointers; these are valid only inside this fixed block, which is why
                // the native call is made inside it.
                unsafe
                {
                    // Write memory. Update the address in the final buffer (fixed area) and store data.
                    fixed (byte* bufPointer = bufStream.ToArray())
                    {
                        // Credentials
                        for (int i = 0; i < credentialListLength; i++)
                        {
                            credentials[i].pbId = bufPointer + idBufAddrList[i];
                        }
                        // Update extension buffer
                        for (int i = 0; i < extensionListLength; i++)
                        {
                            extensions[i].pvExtension = bufPointer + extensionBufAddrList[i];
                        }

                        // Convert to UTF-8
                        var ClientDataJSONBuf = System.Text.Encoding.UTF8.GetBytes(clientData.ClientDataJSON);
                        
                        // All managed inputs are pinned together for the duration of the native
                        // call. Under C# rules, fixed on a null string or on a null or empty array
                        // yields a null pointer, so a null rpInfo.Icon, for example, is passed as
                        // a null pointer.
                        fixed (byte* clientData_pbClientDataJSON_ptr = ClientDataJSONBuf)
                        fixed (char* clientData_pwszHashAlgId_ptr = clientData.HashAlgId.ToRawString())
                        fixed (WEBAUTHN_CREDENTIAL_EX* strct_pCredentialList_pExcludeCredentialList_pCredentials_ptr = credentials)
                        fixed (WEBAUTHN_EXTENSION* strct_pExtensions_Extensions_pExtensions_ptr = extensions)
                        fixed (char* rpInfo_Id_ptr = rpInfo.Id)
                        fixed (char* rpInfo_Name_ptr = rpInfo.Name)
                        fixed (char* rpInfo_Icon_ptr = rpInfo.Icon)
                        fixed (byte* userInfo_Id_ptr = userInfo.Id)
                        fixed (char* userInfo_Name_ptr = userInfo.Name)
                        fixed (char* userInfo_Icon_ptr = userInfo.Icon)
                        fixed (char* userInfo_DisplayName_ptr = userInfo.DisplayName)
                        fixed (WEBAUTHN_COSE_CREDENTIAL_PARAMETER* credParams_pCredentialParameters_ptr = convCredParams)
                        {
                            // Window handle
                            var windowHandle = new HWND(hwnd);
                            // WEBAUTHN_CLIENT_DATA structure
                            WEBAUTHN_CLIENT_DATA strctClientData = default;
                            strctClientData.dwVersion = WEBAUTHN_CLIENT_DATA_CURRENT_VERSION;
                            strctClientData.pwszHashAlgId = clientData_pwszHashAlgId_ptr;
                            strctClientData.pbClientDataJSON = clientData_pbClientDataJSON_ptr;
                            strctClientData.cbClientDataJSON = (uint)ClientDataJSONBuf.Length;
                            // WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS structure
                            var strctOptions = default(WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS);
                            // WEBAUTHN_RP_ENTITY_INFORMATION structure
                            var strctRpInfo = default(WEBAUTHN_RP_ENTITY_INFORMATION);
                            strctRpInfo.dwVersion = WEBAUTHN_RP_ENTITY_INFORMATION_CURRENT_VERSION;
                            strctRpInfo.pwszId = rpInfo_Id_ptr;
                            strctRpInfo.pwszName = rpInfo_Name_ptr;
                            strctRpInfo.pwszIcon = rpInfo_Icon_ptr;
                            // WEBAUTHN_USER_ENTITY_INFORMATION structure
                            var strctUserInfo = default(WEBAUTHN_USER_ENTITY_INFORMATION);
                            strctUserInfo.dwVersion = WEBAUTHN_USER_ENTITY_INFORMATION_CURRENT_VERSION;
                            // Length 0 for a null id, which matches the null pointer that fixed
                            // gives in that case.
                            strctUserInfo.cbId = (uint)(userInfo.Id == null ? 0 : userInfo.Id.Length);
                            strctUserInfo.pbId = userInfo_Id_ptr;
                            strctUserInfo.pwszName = userInfo_Name_ptr;
                            strctUserInfo.pwszIcon = userInfo_Icon_ptr;
                            strctUserInfo.pwszDisplayName = userInfo_DisplayName_ptr;
                            // WEBAUTHN_COSE_CREDENTIAL_PARAMETERS structure
                            var strctCredParams = default(WEBAUTHN_COSE_CREDENTIAL_PARAMETERS);
                            strctCredParams.cCredentialParameters = (uint)convCredParams.Length;
                            strctCredParams.pCredentialParameters = credParams_pCredentialParameters_ptr;
                            // The plain credential list is left with a count of 0; excluded
                            // credentials are passed through pExcludeCredentialList, whose entries
                            // carry dwTransports.
                            strctOptions.CredentialList = new WEBAUTHN_CREDENTIALS()
                            {
                                cCredentials = 0,
                            };
                            // WEBAUTHN_CREDENTIAL_LIST structure
                            var strct_pCredentialList = new WEBAUTHN_CREDENTIAL_LIST();
                            strct_pCredentialList.cCredentials = credentialListLength;
                            {
                                // The native list expects an array of pointers to credential
                                // structures. Each element points into the pinned credentials
                                // array, and this pointer array is itself pinned just below.
                                WEBAUTHN_CREDENTIAL_EX* [] stx_strct_pCredentialList_pExcludeCredentialList_pCredentials = new WEBAUTHN_CREDENTIAL_EX* [(int)credentialListLength];
                                for (int i = 0; i < credentialListLength; i++)
                                {
                                    stx_strct_pCredentialList_pExcludeCredentialList_pCredentials[i] = &strct_pCredentialList_pExcludeCredentialList_pCredentials_ptr[i];
                                }
                                fixed (WEBAUTHN_CREDENTIAL_EX** list_ppCredentials = stx_strct_pCredentialList_pExcludeCredentialList_pCredentials)
                                {
                                    strct_pCredentialList.ppCredentials = list_ppCredentials;
                                    // Set pExcludeCredentialList in WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS structure
                                    strctOptions.pExcludeCredentialList = &strct_pCredentialList;

                                    // Normal settings
                                    strctOptions.dwVersion = WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS_CURRENT_VERSION;
                                    strctOptions.dwAuthenticatorAttachment = (uint)options.AuthenticatorAttachment;
                                    strctOptions.dwFlags = strct_pFlags;
                                    strctOptions.dwTimeoutMilliseconds = options.TimeoutMilliseconds;
                                    strctOptions.dwUserVerificationRequirement = (uint)options.UserVerificationRequirement;
                                    // Extensions
                                    var strct_pExtensions = new WEBAUTHN_EXTENSIONS();
                                    strct_pExtensions.cExtensions = extensionListLength;
                                    strct_pExtensions.pExtensions = strct_pExtensions_Extensions_pExtensions_ptr;
                                    strctOptions.Extensions = strct_pExtensions;
                                    // New setting items added after WEBAUTHN_API_VERSION_2
                                    strctOptions.bBrowserInPrivateMode = options.BrowserInPrivateMode;
                                    strctOptions.bPreferResidentKey = options.PreferResidentKey;
                                    strctOptions.bRequireResidentKey = options.RequireResidentKey;
                                    strctOptions.dwAttestationConveyancePreference = (uint)options.AttestationConveyancePreference;
                                    strctOptions.dwEnterpriseAttestation = (uint)options.EnterpriseAttestation;
                                    strctOptions.dwUserVerificationRequirement = (uint)options.UserVerificationRequirement;
                                    // Supported in WEBAUTHN_API_VERSION_3
                                    strctOptions.dwLargeBlobSupport = WEBAUTHN_LARGE_BLOB_SUPPORT_NONE;

                                    // Execute request
                                    HRESULT resultCode;
                                    // Starts as null so that the finally below frees only a result
                                    // the API actually returned.
                                    WEBAUTHN_CREDENTIAL_ATTESTATION* attestationPtr = null;
                                    // BeginApiCall refuses to start while another native call is
                                    // in flight, and returns the address of the stored
                                    // cancellation id so that CancelCurrentOperation targets this
                                    // exact call.
                                    strctOptions.pCancellationId = BeginApiCall();
                                    try
                                    {
                                        // The structures are passed by value, but their pointers
                                        // reference the pinned arrays, the native strings and the
                                        // stack-local credential list, all of which stay valid
                                        // until this call returns.
                                        resultCode = PInvoke.WebAuthNAuthenticatorMakeCredential(windowHandle, strctRpInfo, strctUserInfo, strctCredParams, strctClientData, strctOptions, out attestationPtr);
                                    }
                                    finally
                                    {
                                        // Runs as soon as the native call returns and before the
                                        // result is read, so the call state is cleared even when
                                        // the call throws.
                                        EndApiCall();
                                    }
                                    try
                                    {
                                        // A failed HRESULT throws here, and the finally still
                                        // frees any attestation that was returned.
                                        ThrowIfNotOk(resultCode);
                                        // Make object
                                        var strctResult = *(attestationPtr);
                                        var result = new WinWebAuthnCredentialAttestation();
                                        result.AuthenticatorData = CopyNativeBytes(strctResult.pbAuthenticatorData, strctResult.cbAuthenticatorData);
                                        result.Attestation = CopyNativeBytes(strctResult.pbAttestation, strctResult.cbAttestation);
                                        result.AttestationDecodeType = (WinWebAuthnAttestationDecodeType)strctResult.dwAttestationDecodeType;
                                        result.FormatType = strctResult.pwszFormatType.ToString();
                                        result.AttestationObject = CopyNativeBytes(strctResult.pbAttestationObject, strctResult.cbAttestationObject);
                                        result.CredentialId = CopyNativeBytes(strctResult.pbCredentialId, strctResult.cbCredentialId);
                                        result.IsEnterpriseAttestated = strctResult.bEpAtt;
                                        result.IsLargeBlobSupported = strctResult.bLargeBlobSupported;
                                        result.IsResidentKey = strctResult.bResidentKey;
                                        result.UsedTransport = (WinWebAuthnAuthenticatorCtapTransport)strctResult.dwUsedTransport;
                                        // the following properties are only supported for WEBAUTHN_CREDENTIAL_ATTESTATION_VERSION_6 and above.
                                        result.Extensions = ReadExtensions(strctResult.Extensions);
                                        return result;
                                    }
                                    finally
                                    {
                                        // Freed on success and failure alike once the native call
                                        // has handed back a pointer.
                                        if (attestationPtr != null)
                                        {
                                            PInvoke.WebAuthNFreeCredentialAttestation(attestationPtr);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e) when (e is EntryPointNotFoundException || e is DllNotFoundException)
            {
                // Older systems lacking webauthn.dll or these entry points surface as not supported
                // instead of a loader error.
                throw new WinWebAuthnNotSupportedException("api not found.", e);
            }
            finally
            {
                // Free IntPtr of credentialsTypeList, extensionIdentifierBufAddrList and credParams
                FreeHGlobalAll(credentialsTypeList);
                // These frees run after the native call and the result handling are complete, so
                // no native structure still points at these strings when they are released.
                FreeHGlobalAll(extensionIdentifierBufAddrList);
                FreeHGlobalAll(credParamsCredElementTypeList);
            }
        }

        /// <summary>
        /// Throws the exception that matches a failed HRESULT of the WebAuthn API.
        /// </summary>
        private static void ThrowIfNotOk(HRESULT resultCode)
        {
            // Failed if it is not a success code
            if (0 != resultCode.Value)
            {
                // Only 0 counts as success; any other value, including a positive one, throws.
                // Both cancel codes map to WinWebAuthnUserCancelledException, unlisted codes fall
                // through to the base WinWebAuthnException, and every thrown exception carries the
                // raw value in ResultCode.
                switch (resultCode.Value)
                {
                    case NTE_USER_CANCELLED:
                    case ERROR_CANCELLED:
                        throw new WinWebAuthnUserCancelledException("Cancelled.", resultCode.Value);
                    case NTE_EXISTS:
                        throw new WinWebAuthnAlreadyRegisteredException("Already registered.", resultCode.Value);
                    case RPC_E_ACCESS_DENIED:
                        throw new WinWebAuthnAccessDeniedException("Access denied. In many cases, this exception occurs because the WebAuthnAPI is in use.", resultCode.Value);
                    case ERROR_IO_INCOMPLETE:
                        throw new WinWebAuthnIOIncompleteException("IO incomplete. (RPC timeout?)", resultCode.Value);
                    case NTE_NOT_SUPPORTED:
                        throw new WinWebAuthnNotSupportedException("Not supported.", resultCode.Value);
                    default:
                        throw new WinWebAuthnException("result is not ok. result:" + resultCode.ToString(), resultCode.Value);
                }
            }
        }

        /// <summary>
        /// Marks the native call as running and returns the pointer to its new cancellation id.
        /// </summary>
        private unsafe static Guid* BeginApiCall()
        {
            // The running check, the new id and apiRunning all change under apiLockObj, so they
            // change together as seen by CancelCurrentOperation and EndApiCall.
            lock (apiLockObj)
            {
                // A second native call is refused while one is still in flight, which happens when
                // a cancelled worker has not yet returned from its native call.
                if (apiRunning)
                {
                    throw new WinWebAuthnAlreadyRunningException("API already running.");
                }
                fixed (Guid* strctOptions_pCancellationId_ptr = &currentCancellationId)
                {
                    // The API writes a fresh id into the shared static field, and that field's
                    // address is returned for pCancellationId. CancelCurrentOperation reads the
                    // same field.
                    PInvoke.WebAuthNGetCancellationId(out currentCancellationId);
                    apiRunning = true;
                    return strctOptions_pCancellationId_ptr;
                }
            }
        }

        /// <summary>
        /// Marks the native call as ended.
        /// </summary>
        private static void EndApiCall()
        {
            lock (apiLockObj)
            {
                // Resetting the id to Guid.Empty and clearing apiRunning makes a later
                // CancelCurrentOperation skip the native cancel.
                currentCancellationId = Guid.Empty;
                apiRunning = false;
            }
        }

        /// <summary>
        /// Copies native bytes; a null pointer leaves a zeroed array of the reported length.
        /// </summary>
        private unsafe static byte[] CopyNativeBytes(byte* ptr, uint length)
        {
            // A length of 0 yields an empty array; otherwise exactly length bytes are read from
            // ptr.
            var bytes = new byte[length];
            if (ptr != null)
                Marshal.Copy((IntPtr)(void*)ptr, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// Copies the extensions of a native result; null when there are none.
        /// </summary>
        private unsafe static WinWebAuthnExtension[] ReadExtensions(WEBAUTHN_EXTENSIONS strctExtensions)
        {
            // Zero extensions gives null rather than an empty array, so users of the result's
            // Extensions must handle null.
            if (0 == strctExtensions.cExtensions)
                return null;
            var extensions = new WinWebAuthnExtension[strctExtensions.cExtensions];
            for (int i = 0; i < strctExtensions.cExtensions; i++)
            {
                // pExtensions is read as an array of cExtensions entries and each pvExtension as
                // cbExtension bytes. All of it is copied before the caller frees the native
                // result.
                var strctExtension = strctExtensions.pExtensions[i];
                var extension = new WinWebAuthnExtension();
                extension.ExtensionIdentifier = strctExtension.pwszExtensionIdentifier.ToString();
                extension.Extension = new byte[strctExtension.cbExtension];
                Marshal.Copy((IntPtr)strctExtension.pvExtension, extension.Extension, 0, extension.Extension.Length);
                extensions[i] = extension;
            }
            return extensions;
        }

        /// <summary>
        /// Frees the native strings of a list; unset entries are skipped.
        /// </summary>
        private static void FreeHGlobalAll(IntPtr[] list)
        {
            for (int i = 0; i < list.Length; i++)
            {
                if (list[i] != IntPtr.Zero)
                {
                    // Errors are swallowed so that one failed free neither skips the rest nor
                    // replaces an exception already propagating from the try.
                    try { Marshal.FreeHGlobal(list[i]); } catch { /* ignore errors */ }
                }
            }
        }

        /// <summary>
        /// Cancel authentication request with authenticator.
        /// </summary>
        public static void CancelCurrentOperation(bool force = false)
        {
            // Takes interfaceLockObj, which the waiting caller holds except inside Monitor.Wait,
            // and then apiLockObj. Both locks are held together only here, always in this order.
            lock (interfaceLockObj)
            {
                // Notify end of requests
                interfaceCancelled = true;
                // Force matters only to AuthenticatorGetAssertion called with waitUiClosed; in
                // every other case interfaceCancelled alone already ends the wait.
                if (force)
                {
                    // (IMPORTANT!) Even if dialogs cannot be closed before PulseAll returns, terminate all threads so that the application can be terminated.
                    interfaceCancelledForce = true;
                }
                // Wakes the waiting caller, which re-checks its loop condition once this method
                // releases interfaceLockObj.
                Monitor.PulseAll(interfaceLockObj);

                // Cancel the internal API
                lock (apiLockObj)
                {
                    // Skipped when no native call is in flight, for example before BeginApiCall or
                    // after EndApiCall; in that case only the flags set above take effect.
                    if (apiRunning)
                    {
                        // Makes the pending native call return early; the worker then records
                        // whatever error code that call reports. apiRunning and the id stay set
                        // until the worker leaves the native call (EndApiCall), so a new call is
                        // refused meanwhile and the old worker cannot clear the new call's state.
                        PInvoke.WebAuthNCancelCurrentOperation(currentCancellationId);
                    }
                }
            }
        }
    }
}
