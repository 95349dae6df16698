/*
 * Turns managed get-assertion options into the native WebAuthn structures, calls
 * WebAuthNAuthenticatorGetAssertion and copies the returned assertion into a WinWebAuthnAssertion.
 * Credential IDs, extension payloads and hmac-secret salts are appended to one MemoryStream, and
 * only their offsets are recorded. Once the whole buffer is pinned, each offset becomes a pointer
 * for the native call. Credential type names and extension identifiers go into HGlobal strings
 * that the outer finally frees. BeginApiCall and EndApiCall surround the native call with a
 * cancellation ID, the native assertion is freed once its data is copied, and a missing DLL or
 * entry point is rethrown as WinWebAuthnNotSupportedException.
 */
using System;
using System.Runtime.InteropServices;

using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Networking.WindowsWebServices;

namespace Misaria.Norterel.WinWebAuthnApi
{
    public static partial class WinWebAuthn
    {
        /// <summary>
        /// Synchronously executes authentication request processing with the authenticator.
        /// </summary>
        public unsafe static WinWebAuthnAssertion _AuthenticatorGetAssertion(IntPtr hwnd, string rpId, WinWebAuthnClientData clientData, WinWebAuthnGetAssertionOptions options)
        {
            // Same contiguous buffer as _AuthenticatorMakeCredential: offsets now, pointers after pinning.
            var bufStream = new System.IO.MemoryStream();
            // Next free offset in bufStream, which always equals the number of bytes written so
            // far.
            uint bufPtr = 0;
            // Returns the offset where input starts: writing a 16-byte ID and then a 32-byte
            // extension returns 0 and then 16, and leaves bufPtr at 48.
            Func<byte[], uint> bufWrite = (byte[] input) =>
            {
                uint result = bufPtr;
                bufStream.Write(input, 0, input.Length);
                bufPtr += (uint)input.Length;
                return result;
            };

            // Allow list
            uint credentialListLength = (uint)(options.CredentialList == null ? 0 : options.CredentialList.Length);
            var idBufAddrList = new uint[credentialListLength];
            // Keeps the HGlobal type-name strings so that the outer finally can free them, whether
            // or not the call succeeds.
            var credentialsTypeList = new IntPtr[credentialListLength];
            var credentials = new WEBAUTHN_CREDENTIAL_EX[credentialListLength];

            // Extensions
            uint extensionListLength = (uint)(options.Extensions == null ? 0 : options.Extensions.Length);
            var extensions = new WEBAUTHN_EXTENSION[extensionListLength];
            var extensionIdentifierBufAddrList = new IntPtr[extensionListLength];
            var extensionBufAddrList = new uint[extensionListLength];

            // hmac-secret salt (raw salt values)
            var hmacSalt = options.HmacSecretSaltValues?.GlobalHmacSalt;
            uint saltFirstBufAddr = 0;
            uint saltSecondBufAddr = 0;

            try
            {
                for (int i = 0; i < credentialListLength; i++)
                {
                    WEBAUTHN_CREDENTIAL_EX credential = default;
                    var src = options.CredentialList[i];
                    // A null entry stops the request before anything reaches the native API, and
                    // the exception names the index.
                    if (src == null)
                        throw new System.NullReferenceException($"options.CredentialList[{i}] is null.");

                    credential.dwVersion = WEBAUTHN_CREDENTIAL_EX_CURRENT_VERSION;
                    credential.cbId = (uint)src.Id.Length;
                    idBufAddrList[i] = bufWrite(src.Id);
                    credentialsTypeList[i] = Marshal.StringToHGlobalUni(WinWebAuthnPublicKeyCredentialTypeExt.GetName(src.CredentialType));
                    credential.pwszCredentialType = new PCWSTR((char*)(void*)credentialsTypeList[i]);
                    // Only a WinWebAuthnCredentialEx carries transports; any other credential
                    // sends 0.
                    credential.dwTransports = src is WinWebAuthnCredentialEx srcEx ? (uint)srcEx.Transports : 0;
                    credentials[i] = credential;
                }
                for (int i = 0; i < extensionListLength; i++)
                {
                    WEBAUTHN_EXTENSION extension = default;
                    var src = options.Extensions[i];
                    if (src == null)
                        throw new System.NullReferenceException($"options.Extensions[{i}] is null.");

                    extensionIdentifierBufAddrList[i] = Marshal.StringToHGlobalUni(src.ExtensionIdentifier);
                    extension.pwszExtensionIdentifier = new PCWSTR((char*)(void*)extensionIdentifierBufAddrList[i]);
                    extension.cbExtension = (uint)(src.Extension.Length);
                    extensionBufAddrList[i] = bufWrite(src.Extension);
                    extensions[i] = extension;
                }
                // Salts are written after the IDs and extensions, and their offsets are used only
                // when the matching half is non-null.
                if (hmacSalt?.First != null)
                    saltFirstBufAddr = bufWrite(hmacSalt.First);
                if (hmacSalt?.Second != null)
                    saltSecondBufAddr = bufWrite(hmacSalt.Second);

                // ToArray copies the stream into one array that stays pinned for this whole block.
                // Every pointer derived from bufPointer is valid only inside it, so the native
                // call and all result copying must stay inside.
                fixed (byte* bufPointer = bufStream.ToArray())
                {
                    for (int i = 0; i < credentialListLength; i++)
                    {
                        credentials[i].pbId = bufPointer + idBufAddrList[i];
                    }
                    for (int i = 0; i < extensionListLength; i++)
                    {
                        extensions[i].pvExtension = bufPointer + extensionBufAddrList[i];
                    }

                    var ClientDataJSONBuf = System.Text.Encoding.UTF8.GetBytes(clientData.ClientDataJSON);

                    fixed (byte* clientData_pbClientDataJSON_ptr = ClientDataJSONBuf)
                    fixed (char* clientData_pwszHashAlgId_ptr = clientData.HashAlgId.ToRawString())
                    fixed (WEBAUTHN_CREDENTIAL_EX* strct_pAllowCredentialList_pCredentials_ptr = credentials)
                    fixed (WEBAUTHN_EXTENSION* strct_pExtensions_Extensions_pExtensions_ptr = extensions)
                    {
                        var windowHandle = new HWND(hwnd);
                        // WEBAUTHN_CLIENT_DATA structure
                        WEBAUTHN_CLIENT_DATA strctClientData = default;
                        strctClientData.dwVersion = WEBAUTHN_CLIENT_DATA_CURRENT_VERSION;
                        strctClientData.pwszHashAlgId = clientData_pwszHashAlgId_ptr;
                        strctClientData.pbClientDataJSON = clientData_pbClientDataJSON_ptr;
                        strctClientData.cbClientDataJSON = (uint)ClientDataJSONBuf.Length;
                        // WEBAUTHN_AUTHENTICATOR_GET_ASSERTION_OPTIONS structure
                        var strctOptions = default(WEBAUTHN_AUTHENTICATOR_GET_ASSERTION_OPTIONS);
                        // The older credential list stays empty; the allowed credentials go through pAllowCredentialList.
                        strctOptions.CredentialList = new WEBAUTHN_CREDENTIALS()
                        {
                            cCredentials = 0,
                        };
                        var strct_pCredentialList = new WEBAUTHN_CREDENTIAL_LIST();
                        strct_pCredentialList.cCredentials = credentialListLength;
                        // WEBAUTHN_CREDENTIAL_LIST takes an array of pointers, so this array
                        // points at each element of the pinned credentials array and is pinned in
                        // turn below.
                        WEBAUTHN_CREDENTIAL_EX*[] stx_strct_pAllowCredentialList_pCredentials = new WEBAUTHN_CREDENTIAL_EX*[(int)credentialListLength];
                        for (int i = 0; i < credentialListLength; i++)
                        {
                            stx_strct_pAllowCredentialList_pCredentials[i] = &strct_pAllowCredentialList_pCredentials_ptr[i];
                        }
                        fixed (WEBAUTHN_CREDENTIAL_EX** list_ppCredentials = stx_strct_pAllowCredentialList_pCredentials)
                        {
                            strct_pCredentialList.ppCredentials = list_ppCredentials;
                            // Points at a local struct, which is valid because the native call
                            // runs inside this scope.
                            strctOptions.pAllowCredentialList = &strct_pCredentialList;

                            // Normal settings
                            strctOptions.dwVersion = WEBAUTHN_AUTHENTICATOR_GET_ASSERTION_OPTIONS_CURRENT_VERSION;
                            strctOptions.dwTimeoutMilliseconds = options.TimeoutMilliseconds;
                            // The managed enum values are cast straight to the native DWORD
                            // fields, so they must keep the native numbering.
                            strctOptions.dwAuthenticatorAttachment = (uint)options.AuthenticatorAttachment;
                            strctOptions.dwUserVerificationRequirement = (uint)options.UserVerificationRequirement;
                            strctOptions.Extensions = new WEBAUTHN_EXTENSIONS()
                            {
                                cExtensions = extensionListLength,
                                pExtensions = strct_pExtensions_Extensions_pExtensions_ptr,
                            };
                            strctOptions.bBrowserInPrivateMode = options.BrowserInPrivateMode;
                            // Zero leaves large-blob operations out of the request.
                            strctOptions.dwCredLargeBlobOperation = 0;

                            // hmac-secret: the salts are passed as they are (raw values flag)
                            WEBAUTHN_HMAC_SECRET_SALT strctSalt = default;
                            WEBAUTHN_HMAC_SECRET_SALT_VALUES strctSaltValues = default;
                            // strctSalt and strctSaltValues are locals whose addresses are passed,
                            // so they stay valid only while this method runs the call.
                            if (hmacSalt != null)
                            {
                                strctSalt.cbFirst = (uint)(hmacSalt.First == null ? 0 : hmacSalt.First.Length);
                                // A missing half is sent as a null pointer with length 0.
                                strctSalt.pbFirst = hmacSalt.First == null ? null : bufPointer + saltFirstBufAddr;
                                strctSalt.cbSecond = (uint)(hmacSalt.Second == null ? 0 : hmacSalt.Second.Length);
                                strctSalt.pbSecond = hmacSalt.Second == null ? null : bufPointer + saltSecondBufAddr;
                                strctSaltValues.pGlobalHmacSalt = &strctSalt;
                                strctOptions.pHmacSecretSaltValues = &strctSaltValues;
                                strctOptions.dwFlags = WEBAUTHN_AUTHENTICATOR_HMAC_SECRET_VALUES_FLAG;
                            }

                            // Execute request
                            HRESULT resultCode;
                            WEBAUTHN_ASSERTION* assertionPtr = null;
                            // The cancellation ID lets the request be cancelled while it runs, and
                            // the finally calls EndApiCall even when the native call throws.
                            strctOptions.pCancellationId = BeginApiCall();
                            try
                            {
                                resultCode = PInvoke.WebAuthNAuthenticatorGetAssertion(windowHandle, rpId, strctClientData, strctOptions, out assertionPtr);
                            }
                            finally
                            {
                                EndApiCall();
                            }
                            try
                            {
                                // The result is checked before assertionPtr is dereferenced; on
                                // failure the finally still frees a non-null assertion.
                                ThrowIfNotOk(resultCode);
                                // Make object
                                var strctResult = *(assertionPtr);
                                var result = new WinWebAuthnAssertion();
                                // Each field is copied into managed arrays because the native
                                // memory is freed in the finally below.
                                result.AuthenticatorData = CopyNativeBytes(strctResult.pbAuthenticatorData, strctResult.cbAuthenticatorData);
                                result.Signature = CopyNativeBytes(strctResult.pbSignature, strctResult.cbSignature);
                                result.UserId = CopyNativeBytes(strctResult.pbUserId, strctResult.cbUserId);
                                result.Credential = new WinWebAuthnCredential()
                                {
                                    Id = CopyNativeBytes(strctResult.Credential.pbId, strctResult.Credential.cbId),
                                    CredentialType = WinWebAuthnPublicKeyCredentialTypeExt.GetCredentialTypeByName(strctResult.Credential.pwszCredentialType.ToString()),
                                };
                                result.Extensions = ReadExtensions(strctResult.Extensions);
                                // pHmacSecret exists from WEBAUTHN_ASSERTION_VERSION_3
                                if (WEBAUTHN_ASSERTION_HMAC_SECRET_SUPPORT_VERSION <= strctResult.dwVersion && strctResult.pHmacSecret != null)
                                {
                                    var strctHmacSecret = *(strctResult.pHmacSecret);
                                    result.HmacSecret = new WinWebAuthnHmacSecretSalt()
                                    {
                                        First = CopyNativeBytes(strctHmacSecret.pbFirst, strctHmacSecret.cbFirst),
                                        Second = strctHmacSecret.pbSecond == null ? null : CopyNativeBytes(strctHmacSecret.pbSecond, strctHmacSecret.cbSecond),
                                    };
                                }
                                return result;
                            }
                            finally
                            {
                                if (assertionPtr != null)
                                {
                                    // Every pointer in strctResult dangles after this, so all
                                    // copies must be made before.
                                    PInvoke.WebAuthNFreeAssertion(assertionPtr);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e) when (e is EntryPointNotFoundException || e is DllNotFoundException)
            {
                // Only a missing DLL or entry point is translated; HRESULT failures and the
                // null-entry exceptions propagate as they are.
                throw new WinWebAuthnNotSupportedException("api not found.", e);
            }
            finally
            {
                // Runs on success and on every exception path, including the null-entry throws in
                // the building loops.
                FreeHGlobalAll(credentialsTypeList);
                FreeHGlobalAll(extensionIdentifierBufAddrList);
            }
        }
    }
}
