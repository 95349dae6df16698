using global::System;
using global::System.CodeDom.Compiler;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;
using global::Windows.Win32.Foundation;

namespace Windows.Win32.Networking.WindowsWebServices;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
internal struct WEBAUTHN_AUTHENTICATOR_MAKE_CREDENTIAL_OPTIONS
{
    /// <summary>
    /// <para>Version of this structure, to allow for modifications in the future.</para>
    /// </summary>
    internal uint dwVersion;
    /// <summary>
    /// <para>Time that the operation is expected to complete within. This is used as guidance, and can be overridden by the platform.</para>
    /// </summary>
    internal uint dwTimeoutMilliseconds;
    /// <summary>
    /// <para>Credential list to be provided to the platform for filtering the acceptable credentials.</para>
    /// </summary>
    internal WEBAUTHN_CREDENTIALS CredentialList;
    /// <summary>
    /// <para>Extensions that are evaluted in the authenticator.</para>
    /// </summary>
    internal WEBAUTHN_EXTENSIONS Extensions;
    /// <summary>
    /// <para>If a specific authenticator is being indicated. WEBAUTHN_AUTHENTICATOR_ATTACHMENT_ANY, the default, indicates that the operation is valid for any authenticator. <i>WebAuthNAuthenticatorGetAssertion</i> does not observe these values it just passes them to the device driver.</para>
    /// </summary>
    internal uint dwAuthenticatorAttachment;
    /// <summary>
    /// <para>Options indicating whether the credential is required to be a discoverable credential.</para>
    /// </summary>
    internal BOOL bRequireResidentKey;
    /// <summary>
    /// <para>The user's verification requirement is a tri-state value described in <a href="https://www.w3.org/TR/2021/REC-webauthn-2-20210408/#user-verification-requirement-enum">https://www.w3.org/TR/2021/REC-webauthn-2-20210408/#user-verification-requirement-enum</a></para>
    /// </summary>
    internal uint dwUserVerificationRequirement;
    /// <summary>
    /// <para>Credential Attestation Types that would be returned from the authenticator.</para>
    /// </summary>
    internal uint dwAttestationConveyancePreference;
    /// <summary>
    /// <para>Reserved. Must be set to 0</para>
    /// </summary>
    internal uint dwFlags;
    /// <summary>
    /// <para>Cancellation Id used to cancel an operation at the platform-level. If all operations in the platform are to be cancelled, such as on shutting down the RP application, all ongoing authenticator operations can be canceled by calling <i>WebAuthNCancelOperation</i> with this ID. This is an optional member and may be passed in as <b>NULL</b></para>
    /// </summary>
    internal unsafe Guid* pCancellationId;
    /// <summary>
    /// <para>Allow/Exclude credential list. In addition to <i>WEBAUTHN_CREDENTIALS</i>, indicates credential type and transports. <i>WebAuthNAuthenticatorMakeCredential</i> uses this credential list to indicate which of the authenticator's credentials are to be excluded. Assertions that are satisfied by any one of the credentials specified in this list, will be rejected by the authenticator. Specifically, a list of credential IDs that the Relying Party believes the current user already has registered on the Authenticator.</para>
    /// </summary>
    internal unsafe WEBAUTHN_CREDENTIAL_LIST* pExcludeCredentialList;
    /// <summary>
    /// <para>Indicates what level of enterprise attestation is requested.</para>
    /// </summary>
    internal uint dwEnterpriseAttestation;
    /// <summary>
    /// <para>Indicates the level of large blob support requested for the credential.</para>
    /// </summary>
    internal uint dwLargeBlobSupport;
    /// <summary>
    /// <para>Indicates whether a discoverable credential is preferred.</para>
    /// </summary>
    internal BOOL bPreferResidentKey;
    /// <summary>
    /// <para>Determines whether Browser is in Private Mode. Only set for Requests from the Browser, otherwise FALSE.</para>
    /// </summary>
    internal BOOL bBrowserInPrivateMode;
}
