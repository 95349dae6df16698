using global::System;
using global::System.CodeDom.Compiler;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;
using global::Windows.Win32.Foundation;

namespace Windows.Win32.Networking.WindowsWebServices;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
internal struct WEBAUTHN_AUTHENTICATOR_GET_ASSERTION_OPTIONS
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
    /// <para>Credential list to be provided to the platform for filtering the acceptable credentials using the EXCLUDE_CREDENTIALS model described in <a href="https://www.w3.org/TR/2021/REC-webauthn-2-20210408/#sctn-authenticator-credential-properties">https://www.w3.org/TR/2021/REC-webauthn-2-20210408/#sctn-authenticator-credential-properties</a>.</para>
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
    /// <para>The user's verification requirement is a tri-state value described in <a href="https://www.w3.org/TR/2021/REC-webauthn-2-20210408/#user-verification-requirement-enum">https://www.w3.org/TR/2021/REC-webauthn-2-20210408/#user-verification-requirement-enum</a>. <i>WebAuthNAuthenticatorGetAssertion</i> does not use this value.</para>
    /// </summary>
    internal uint dwUserVerificationRequirement;
    /// <summary>
    /// <para>Reserved. Must be set to 0</para>
    /// </summary>
    internal uint dwFlags;
    /// <summary>
    /// <para>Optional AppId when making U2F enabled calls. Can be NULL to indicate not present. NULL and empty string are treated identically. Set to <b>NULL</b> to indicate none was provide</para>
    /// </summary>
    internal PCWSTR pwszU2fAppId;
    /// <summary>
    /// <para>If a U2F AppId was provided, this is set to point at a variable of type BOOL. The returned bool's value is set to TRUE if a result's signature is over the originally provided AppId instead of the credential's RPID. This bool should then be included in place of the clientData.appid for verification purposes. If <i>pwszU2fAppId</i> is <b>NULL</b>, this member is ignored.</para>
    /// </summary>
    internal unsafe BOOL* pbU2fAppId;
    /// <summary>
    /// <para>Cancellation Id used to cancel an operation at the platform-level. If all operations in the platform are to be cancelled, such as on shutting down the RP application, all ongoing authenticator operations can be canceled by calling <i>WebAuthNCancelOperation</i> with this ID. This is an optional member and may be passed in as <b>NULL</b></para>
    /// </summary>
    internal unsafe Guid* pCancellationId;
    /// <summary>
    /// <para>Allow/Exclude credential list. If present and non zero length, indicates a Web Authentication Allow(GetAssertion)/Exclude(MakeCredential) Credential List. If NULL, indicates no allow/exclude credential list provided by caller. <i>WebAuthNAuthenticatorGetAssertion</i> does not observe this value.</para>
    /// </summary>
    internal unsafe WEBAUTHN_CREDENTIAL_LIST* pAllowCredentialList;
    /// <summary>
    /// <para>Credential Large Blob operation. This operation oncludes reading or writing the cred large blob associated with the specified credential from an asserrtion. Representation of a large blob is wholistic.</para>
    /// </summary>
    internal uint dwCredLargeBlobOperation;
    /// <summary>
    /// <para>Size of the <i>pbCredLargeBlob</i> member.</para>
    /// </summary>
    internal uint cbCredLargeBlob;
    /// <summary>
    /// <para>The buffer that is written as large blob data the governs the specified credential.</para>
    /// </summary>
    internal unsafe byte* pbCredLargeBlob;
    /// <summary>
    /// <para>HMAC Secret salts. First salt value, to be used to generate the inner hmac-secret. If no hmac-secret is needed this parameter should be set to NULL</para>
    /// </summary>
    internal unsafe WEBAUTHN_HMAC_SECRET_SALT_VALUES* pHmacSecretSaltValues;
    /// <summary>
    /// <para>Determines whether Browser is in Private Mode. Only set for Requests from the Browser, otherwise FALSE.</para>
    /// </summary>
    internal BOOL bBrowserInPrivateMode;
}
