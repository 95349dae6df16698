using global::System;
using global::System.Collections.Generic;
using global::System.Diagnostics;
using global::System.Diagnostics.CodeAnalysis;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;
using global::System.Runtime.Versioning;
using global::System.Text;
using global::Windows.Win32.Foundation;
using global::Windows.Win32.Networking.WindowsWebServices;

#pragma warning disable 1591

namespace Windows.Win32
{
	[System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
	internal static class PInvoke
	{
		/// <summary>Closes an open object handle.</summary>
		/// <param name="hObject">A valid handle to an open object.</param>
		/// <returns>Nonzero if the function succeeds; otherwise zero.</returns>
		[DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		internal static extern BOOL CloseHandle(HANDLE hObject);

		/// <summary>Gets an assertion from an authenticator.</summary>
		/// <param name="hWnd">The handle for the window that will be used to display the UI.</param>
		/// <param name="pwszRpId">The ID of the relying party.</param>
		/// <param name="pWebAuthNClientData">The client data to be sent to the authenticator.</param>
		/// <param name="pWebAuthNGetAssertionOptions">Optional options for the get assertion operation.</param>
		/// <param name="ppWebAuthNAssertion">Receives the assertion; free it with <c>WebAuthNFreeAssertion</c>.</param>
		/// <returns>
		/// <para>API returns an HRESULT value. To determine if the function succeeded, use the <c>SUCCEEDED</c> or <c>FAILED</c> macros. For a list of error codes, see <c>Common HRESULT Values</c> in the Windows SDK documentation.</para>
		/// </returns>
		[DllImport("webauthn.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		internal static unsafe extern HRESULT WebAuthNAuthenticatorGetAssertion(HWND hWnd, PCWSTR pwszRpId, WEBAUTHN_CLIENT_DATA* pWebAuthNClientData, [Optional] WEBAUTHN_AUTHENTICATOR_GET_ASSERTION_OPTIONS* pWebAuthNGetAssertionOptions, WEBAUTHN_ASSERTION** ppWebAuthNAssertion);

		/// <summary>Creates a credential on an authenticator.</summary>
		/// <param name="hWnd">The handle for the window that will be used to display the UI.</param>
		/// <param name="pRpInformation">Information about the relying party.</param>
		/// <param name="pUserInformation">Information about the user account.</param>
		/// <param name="pPubKeyCredParams">The accepted credential parameters.</param>
		/// <param name="pWebAuthNClientData">The client data to be sent to the authenticator.</param>
		/// <param name="pWebAuthNMakeCredentialOptions">Optional options for the make credential operation.</param>
		/// <param name="ppWebAuthNCredentialAttestation">Receives the attestation; free it with <c>WebAuthNFreeCredentialAttestation</c>.</param>
		/// <returns>
		/// <para>API returns an HRESULT value. To determine if the function succeeded, use the <c>SUCCEEDED</c> or <c>FAILED</c> macros. For a list of error codes, see <c>Common HRESULT Values</c> in the Windows SDK documentation.</para>
		/// </returns>
		[DllImport("webauthn.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		internal static unsafe extern HRESULT WebAuthNAuthenticatorMakeCredential(HWND hWnd, WEBAUTHN_RP_ENTITY_INFORMATION* pRpInformation, WEBAUTHN_USER_ENTITY_INFORMATION* pUserInformation, WEBAUTHN_COSE_CREDENTIAL_PARAMETERS* pPubKeyCredParams, WEBAUTHN_CLIENT_DATA* pWebAuthNClientData, [Optional] WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS* pWebAuthNMakeCredentialOptions, WEBAUTHN_CREDENTIAL_ATTESTATION** ppWebAuthNCredentialAttestation);

		/// <summary>Gets the equivalent native <see cref="HRESULT" /> value suitable for W3C DOMException.</summary>
		/// <param name="hr">An HRESULT error value.</param>
		/// <returns>
		/// <para>API returns an HRESULT value. To determine if the function succeeded, use the <c>SUCCEEDED</c> or <c>FAILED</c> macros. For a list of error codes, see <c>Common HRESULT Values</c> in the Windows SDK documentation.</para>
		/// </returns>
		[DllImport("webauthn.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		internal static extern HRESULT WebAuthNGetW3CExceptionDOMError(HRESULT hr);

		/// <summary>Perform WebAuthN Operation.<para><c>WebAuthNCancelCurrentOperation</c> works on <c>WebAuthNAuthenticatorGetAssertion</c> and <c>WebAuthNAuthenticatorMakeCredential</c>.</para></summary>
		/// <param name="pCancellationId">Cancellation Id returned by <c>WebAuthNGetCancellationId</c>.</param>
		/// <returns>
		/// <para>API returns an HRESULT value. To determine if the function succeeded, use the <c>SUCCEEDED</c> or <c>FAILED</c> macros. For a list of error codes, see <c>Common HRESULT Values</c> in the Windows SDK documentation.</para>
		/// </returns>
		[DllImport("webauthn.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		internal static unsafe extern HRESULT WebAuthNCancelCurrentOperation(Guid* pCancellationId);

		/// <summary>Perform WebAuthN Operation</summary>
		/// <param name="cbCredentialId">Length of the credential Id.</param>
		/// <param name="pbCredentialId">Credential Id to be deleted by the platform.</param>
		/// <returns>
		/// <para>API returns an HRESULT value. To determine if the function succeeded, use the <c>SUCCEEDED</c> or <c>FAILED</c> macros. For a list of error codes, see <c>Common HRESULT Values</c> in the Windows SDK documentation.</para>
		/// </returns>
		[DllImport("webauthn.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		internal static unsafe extern HRESULT WebAuthNDeletePlatformCredential(uint cbCredentialId, byte* pbCredentialId);

		/// <summary>Free <c>WEBAUTHN_ASSERTION</c> returned from Get Assertion.</summary>
		/// <param name="pWebAuthNAssertion">Pointer to <c>WEBAUTHN_ASSERTION</c> to be freed.</param>
		[DllImport("webauthn.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		internal static unsafe extern void WebAuthNFreeAssertion(WEBAUTHN_ASSERTION* pWebAuthNAssertion);

		/// <summary>Free <c>WEBAUTHN_CREDENTIAL_ATTESTATION</c> returned from Make Credential.</summary>
		/// <param name="pWebAuthNCredentialAttestation">Optional pointer to <c>WEBAUTHN_CREDENTIAL_ATTESTATION</c> to be freed.</param>
		[DllImport("webauthn.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		internal static unsafe extern void WebAuthNFreeCredentialAttestation([Optional] WEBAUTHN_CREDENTIAL_ATTESTATION* pWebAuthNCredentialAttestation);

		/// <summary>API to free platform credentials list returned from <c>WebAuthNGetPlatformCredentials</c>.</summary>
		/// <param name="pCredentialDetailsList">Pointer to platform credential list to be freed returned from <c>WebAuthNGetPlatformCredentials</c>.</param>
		[DllImport("webauthn.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		internal static unsafe extern void WebAuthNFreePlatformCredentialList(WEBAUTHN_CREDENTIAL_DETAILS_LIST* pCredentialDetailsList);

		/// <summary>Gets the WebAuthN API version number.</summary>
		/// <returns>
		/// <para>Returns the API version number. Currently this API version number is defined as <c>WEBAUTHN_API_CURRENT_VERSION</c>.</para>
		/// </returns>
		[DllImport("webauthn.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		internal static extern uint WebAuthNGetApiVersionNumber();

		/// <summary>Generates cancellation Id used while invoking <c>WebAuthNAuthenticatorGetAssertion</c> or <c>WebAuthNAuthenticatorMakeCredential</c>. By passing this to different thread, like UI control thread, <c>WebAuthNAuthenticatorGetAssertion</c> or <c>WebAuthNAuthenticatorMakeCredential</c> can be cancelled by calling <c>WebAuthNCancelCurrentOperation</c>.</summary>
		/// <param name="pCancellationId">Gets the Cancellation Id.</param>
		/// <returns>A typical HRESULT. To determine if the function succeeded, use FAILED or SUCCEEDED.</returns>
		[DllImport("webauthn.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		internal static unsafe extern HRESULT WebAuthNGetCancellationId(Guid* pCancellationId);

		/// <summary>API to get the error name for an error HRESULT.</summary>
		/// <param name="hr">Error HRESULT to get error name.</param>
		/// <returns>
		/// <para>API returns pointer to null terminated Unicode error name corresponding to a WebAuthN error HRESULT value. If WebAuthN error value can't be found, <c>NULL</c> is returned.</para>
		/// </returns>
		[DllImport("webauthn.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		internal static extern PCWSTR WebAuthNGetErrorName(HRESULT hr);

		/// <summary>API to get the platform credential list.</summary>
		/// <param name="pGetCredentialsOptions">Optional pointer to get options.</param>
		/// <param name="ppCredentialDetailsList">Required pointer to allocated <c>WEBAUTHN_CREDENTIAL_DETAILS_LIST</c> to get platform credentials. See <c>WebAuthNFreePlatformCredentialList</c> for details on freeing the credential list.</param>
		/// <returns>
		/// <para>API returns an HRESULT value. To determine if the function succeeded, use the <c>SUCCEEDED</c> or <c>FAILED</c> macros. For a list of error codes, see <c>Common HRESULT Values</c> in the Windows SDK documentation.</para>
		/// </returns>
		[DllImport("webauthn.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		internal static unsafe extern HRESULT WebAuthNGetPlatformCredentialList(WEBAUTHN_GET_CREDENTIALS_OPTIONS* pGetCredentialsOptions, WEBAUTHN_CREDENTIAL_DETAILS_LIST** ppCredentialDetailsList);

		/// <summary>Returns whether device has the platform capability of user verification.</summary>
		/// <param name="pbIsUserVerifyingPlatformAuthenticatorAvailable">Required pointer to BOOL to get result.</param>
		/// <returns>
		/// <para>API returns an HRESULT value. To determine if the function succeeded, use the <c>SUCCEEDED</c> or <c>FAILED</c> macros. For a list of error codes, see <c>Common HRESULT Values</c> in the Windows SDK documentation.</para>
		/// </returns>
		[DllImport("webauthn.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		internal static unsafe extern HRESULT WebAuthNIsUserVerifyingPlatformAuthenticatorAvailable(BOOL* pbIsUserVerifyingPlatformAuthenticatorAvailable);
		/// <summary>Perform WebAuthN Operation.<para><c>WebAuthNCancelCurrentOperation</c> works on <c>WebAuthNAuthenticatorGetAssertion</c> and <c>WebAuthNAuthenticatorMakeCredential</c>.</para></summary>
		/// <param name="pCancellationId">Cancellation Id returned by <c>WebAuthNGetCancellationId</c>.</param>
		/// <returns>
		/// <para>API returns an HRESULT value. To determine if the function succeeded, use the <c>SUCCEEDED</c> or <c>FAILED</c> macros. For a list of error codes, see <c>Common HRESULT Values</c> in the Windows SDK documentation.</para>
		/// </returns>
		internal static unsafe HRESULT WebAuthNCancelCurrentOperation(in Guid pCancellationId)
		{
			fixed (Guid* pCancellationId2 = &pCancellationId)
			{
				HRESULT __result = WebAuthNCancelCurrentOperation(pCancellationId2);
				return __result;
			}
		}

		/// <inheritdoc cref="WebAuthNAuthenticatorGetAssertion(HWND, PCWSTR, WEBAUTHN_CLIENT_DATA*, WEBAUTHN_AUTHENTICATOR_GET_ASSERTION_OPTIONS*, WEBAUTHN_ASSERTION**)"/>
		internal static unsafe HRESULT WebAuthNAuthenticatorGetAssertion(HWND hWnd, string pwszRpId, in WEBAUTHN_CLIENT_DATA pWebAuthNClientData, WEBAUTHN_AUTHENTICATOR_GET_ASSERTION_OPTIONS? pWebAuthNGetAssertionOptions, out WEBAUTHN_ASSERTION* ppWebAuthNAssertion)
		{
			fixed (WEBAUTHN_ASSERTION** ppWebAuthNAssertionLocal = &ppWebAuthNAssertion)
			{
				fixed (WEBAUTHN_CLIENT_DATA* pWebAuthNClientDataLocal = &pWebAuthNClientData)
				{
					fixed (char* pwszRpIdLocal = pwszRpId)
					{
						WEBAUTHN_AUTHENTICATOR_GET_ASSERTION_OPTIONS pWebAuthNGetAssertionOptionsLocal = pWebAuthNGetAssertionOptions ?? default(WEBAUTHN_AUTHENTICATOR_GET_ASSERTION_OPTIONS);
						HRESULT __result = PInvoke.WebAuthNAuthenticatorGetAssertion(hWnd, pwszRpIdLocal, pWebAuthNClientDataLocal, pWebAuthNGetAssertionOptions.HasValue ? &pWebAuthNGetAssertionOptionsLocal : null, ppWebAuthNAssertionLocal);
						return __result;
					}
				}
			}
		}

		/// <inheritdoc cref="WebAuthNAuthenticatorMakeCredential(HWND, WEBAUTHN_RP_ENTITY_INFORMATION*, WEBAUTHN_USER_ENTITY_INFORMATION*, WEBAUTHN_COSE_CREDENTIAL_PARAMETERS*, WEBAUTHN_CLIENT_DATA*, WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS*, WEBAUTHN_CREDENTIAL_ATTESTATION**)"/>
		internal static unsafe HRESULT WebAuthNAuthenticatorMakeCredential(HWND hWnd, in WEBAUTHN_RP_ENTITY_INFORMATION pRpInformation, in WEBAUTHN_USER_ENTITY_INFORMATION pUserInformation, in WEBAUTHN_COSE_CREDENTIAL_PARAMETERS pPubKeyCredParams, in WEBAUTHN_CLIENT_DATA pWebAuthNClientData, WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS? pWebAuthNMakeCredentialOptions, out WEBAUTHN_CREDENTIAL_ATTESTATION* ppWebAuthNCredentialAttestation)
		{
			fixed (WEBAUTHN_CREDENTIAL_ATTESTATION** ppWebAuthNCredentialAttestationLocal = &ppWebAuthNCredentialAttestation)
			{
				fixed (WEBAUTHN_CLIENT_DATA* pWebAuthNClientDataLocal = &pWebAuthNClientData)
				{
					fixed (WEBAUTHN_COSE_CREDENTIAL_PARAMETERS* pPubKeyCredParamsLocal = &pPubKeyCredParams)
					{
						fixed (WEBAUTHN_USER_ENTITY_INFORMATION* pUserInformationLocal = &pUserInformation)
						{
							fixed (WEBAUTHN_RP_ENTITY_INFORMATION* pRpInformationLocal = &pRpInformation)
							{
								WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS pWebAuthNMakeCredentialOptionsLocal = pWebAuthNMakeCredentialOptions ?? default(WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS);
								HRESULT __result = PInvoke.WebAuthNAuthenticatorMakeCredential(hWnd, pRpInformationLocal, pUserInformationLocal, pPubKeyCredParamsLocal, pWebAuthNClientDataLocal, pWebAuthNMakeCredentialOptions.HasValue ? &pWebAuthNMakeCredentialOptionsLocal : null, ppWebAuthNCredentialAttestationLocal);
								return __result;
							}
						}
					}
				}
			}
		}

		/// <summary>Perform WebAuthN Operation</summary>
		/// <param name="pbCredentialId">Credential Id to be deleted by the platform.</param>
		/// <returns>
		/// <para>API returns an HRESULT value. To determine if the function succeeded, use the <c>SUCCEEDED</c> or <c>FAILED</c> macros. For a list of error codes, see <c>Common HRESULT Values</c> in the Windows SDK documentation.</para>
		/// </returns>
		internal static unsafe HRESULT WebAuthNDeletePlatformCredential(System.ReadOnlySpan<byte> pbCredentialId)
		{
			fixed (byte* pbCredentialId2 = &pbCredentialId.GetPinnableReference())
			{
				HRESULT __result = WebAuthNDeletePlatformCredential((uint)pbCredentialId.Length, pbCredentialId2);
				return __result;
			}
		}

		/// <summary>Free <c>WEBAUTHN_ASSERTION</c> returned from Get Assertion.</summary>
		/// <param name="pWebAuthNAssertion">Pointer to <c>WEBAUTHN_ASSERTION</c> to be freed.</param>
		internal static unsafe void WebAuthNFreeAssertion(in WEBAUTHN_ASSERTION pWebAuthNAssertion)
		{
			fixed (WEBAUTHN_ASSERTION* pWebAuthNAssertion3 = &pWebAuthNAssertion)
			{
				WebAuthNFreeAssertion(pWebAuthNAssertion3);
			}
		}

		/// <summary>API to free platform credentials list returned from <c>WebAuthNGetPlatformCredentials</c>.</summary>
		/// <param name="pCredentialDetailsList">Pointer to platform credential list to be freed returned from <c>WebAuthNGetPlatformCredentials</c>.</param>
		internal static unsafe void WebAuthNFreePlatformCredentialList(in WEBAUTHN_CREDENTIAL_DETAILS_LIST pCredentialDetailsList)
		{
			fixed (WEBAUTHN_CREDENTIAL_DETAILS_LIST* pCredentialDetailsList3 = &pCredentialDetailsList)
			{
				WebAuthNFreePlatformCredentialList(pCredentialDetailsList3);
			}
		}

		/// <summary>Generates cancellation Id used while invoking <c>WebAuthNAuthenticatorGetAssertion</c> or <c>WebAuthNAuthenticatorMakeCredential</c>. By passing this to different thread, like UI control thread, <c>WebAuthNAuthenticatorGetAssertion</c> or <c>WebAuthNAuthenticatorMakeCredential</c> can be cancelled by calling <c>WebAuthNCancelCurrentOperation</c>.</summary>
		/// <param name="pCancellationId">Gets the Cancellation Id.</param>
		/// <returns>A typical HRESULT. To determine if the function succeeded, use FAILED or SUCCEEDED.</returns>
		internal static unsafe HRESULT WebAuthNGetCancellationId(out Guid pCancellationId)
		{
			fixed (Guid* pCancellationId2 = &pCancellationId)
			{
				HRESULT __result = WebAuthNGetCancellationId(pCancellationId2);
				return __result;
			}
		}

		/// <summary>API to get the platform credential list.</summary>
		/// <param name="pGetCredentialsOptions">Optional pointer to get options.</param>
		/// <param name="ppCredentialDetailsList">Required pointer to allocated <c>WEBAUTHN_CREDENTIAL_DETAILS_LIST</c> to get platform credentials. See <c>WebAuthNFreePlatformCredentialList</c> for details on freeing the credential list.</param>
		/// <returns>
		/// <para>API returns an HRESULT value. To determine if the function succeeded, use the <c>SUCCEEDED</c> or <c>FAILED</c> macros. For a list of error codes, see <c>Common HRESULT Values</c> in the Windows SDK documentation.</para>
		/// </returns>
		internal static unsafe HRESULT WebAuthNGetPlatformCredentialList(in WEBAUTHN_GET_CREDENTIALS_OPTIONS pGetCredentialsOptions, out WEBAUTHN_CREDENTIAL_DETAILS_LIST* ppCredentialDetailsList)
		{
			fixed (WEBAUTHN_CREDENTIAL_DETAILS_LIST** ppCredentialDetailsList2 = &ppCredentialDetailsList)
			{
				fixed (WEBAUTHN_GET_CREDENTIALS_OPTIONS* pGetCredentialsOptions2 = &pGetCredentialsOptions)
				{
					HRESULT __result = WebAuthNGetPlatformCredentialList(pGetCredentialsOptions2, ppCredentialDetailsList2);
					return __result;
				}
			}
		}

		/// <summary>Returns whether device has the platform capability of user verification.</summary>
		/// <param name="pbIsUserVerifyingPlatformAuthenticatorAvailable">Required pointer to BOOL to get result.</param>
		/// <returns>
		/// <para>API returns an HRESULT value. To determine if the function succeeded, use the <c>SUCCEEDED</c> or <c>FAILED</c> macros. For a list of error codes, see <c>Common HRESULT Values</c> in the Windows SDK documentation.</para>
		/// </returns>
		internal static unsafe HRESULT WebAuthNIsUserVerifyingPlatformAuthenticatorAvailable(out BOOL pbIsUserVerifyingPlatformAuthenticatorAvailable)
		{
			fixed (BOOL* pbIsUserVerifyingPlatformAuthenticatorAvailable2 = &pbIsUserVerifyingPlatformAuthenticatorAvailable)
			{
				HRESULT __result = WebAuthNIsUserVerifyingPlatformAuthenticatorAvailable(pbIsUserVerifyingPlatformAuthenticatorAvailable2);
				return __result;
			}
		}
	}
}

#pragma warning restore 1591
