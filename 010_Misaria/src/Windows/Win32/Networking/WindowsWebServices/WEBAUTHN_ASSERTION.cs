using global::System.CodeDom.Compiler;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;
using global::Windows.Win32.Foundation;

namespace Windows.Win32.Networking.WindowsWebServices;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
internal struct WEBAUTHN_ASSERTION
{
    /// <summary>
    /// <para>Version of this structure, to allow for modifications in the future.</para>
    /// </summary>
    internal uint dwVersion;
    /// <summary>
    /// <para>Size of the <i>pbAuthenticatorData</i> member.</para>
    /// </summary>
    internal uint cbAuthenticatorData;
    /// <summary>
    /// <para>See authenticatorData structure definition at <a href="https://www.w3.org/TR/2021/REC-webauthn-2-20210408/#fig-authData">https://www.w3.org/TR/2021/REC-webauthn-2-20210408/#fig-authData</a>.</para>
    /// </summary>
    internal unsafe byte* pbAuthenticatorData;
    /// <summary>
    /// <para>Size of the <i>pbSignature</i> member.</para>
    /// </summary>
    internal uint cbSignature;
    /// <summary>
    /// <para>See Signature structure definition at <a href="https://www.w3.org/TR/2021/REC-webauthn-2-20210408/#sctn-op-getAssertion-response-signature">https://www.w3.org/TR/2021/REC-webauthn-2-20210408/#sctn-op-getAssertion-response-signature</a>.</para>
    /// </summary>
    internal unsafe byte* pbSignature;
    /// <summary>
    /// <para>CredentialEx that was input. Will be removed in subsequent versions and will use CredentialEx.</para>
    /// </summary>
    internal WEBAUTHN_CREDENTIAL Credential;
    /// <summary>
    /// <para>Size of the <i>pbUserId</i> member.</para>
    /// </summary>
    internal uint cbUserId;
    /// <summary>
    /// <para>If an ID was provided in the credential provided in the call, or if discoverable credentials were requested, the same ID is returned.</para>
    /// </summary>
    internal unsafe byte* pbUserId;
    /// <summary>
    /// <para>Clientdata extension outputs, as viewed by the client. Can include outputs from miscellaneous extensions.</para>
    /// </summary>
    internal WEBAUTHN_EXTENSIONS Extensions;
    /// <summary>
    /// <para>Length of the large blob associated with the credential identified by <i>Credential</i></para>
    /// </summary>
    internal uint cbCredLargeBlob;
    /// <summary>
    /// <para>The large blob associated with the credential identified by <i>Credential</i></para>
    /// </summary>
    internal unsafe byte* pbCredLargeBlob;
    /// <summary>
    /// <para>Blob decryption status. If 0, the blob was successfully decrypted, if non-zero, blob is corrupt, please reset or rewrite.</para>
    /// </summary>
    internal uint dwCredLargeBlobStatus;
    /// <summary>
    /// <para>A pointer to value of type WEBAUTHN_HMAC_SECRET_SALT.</para>
    /// </summary>
    internal unsafe WEBAUTHN_HMAC_SECRET_SALT* pHmacSecret;
}
