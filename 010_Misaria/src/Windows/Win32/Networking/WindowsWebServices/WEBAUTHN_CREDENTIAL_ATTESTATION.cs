using global::System;
using global::System.CodeDom.Compiler;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;
using global::Windows.Win32.Foundation;

namespace Windows.Win32.Networking.WindowsWebServices;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.49-beta+91f5c15987")]
internal struct WEBAUTHN_CREDENTIAL_ATTESTATION
{
    /// <summary>
    /// <para>Version of this structure, to allow for modifications in the future.</para>
    /// </summary>
    internal uint dwVersion;
    /// <summary>
    /// <para>Attestation format type.</para>
    /// </summary>
    internal PCWSTR pwszFormatType;
    /// <summary>
    /// <para>Size of the <i>pbAuthenticatorData</i> member.</para>
    /// </summary>
    internal uint cbAuthenticatorData;
    /// <summary>
    /// <para>Authenticator data that was created for this credential. See authenticatorData at <a href="https://www.w3.org/TR/2021/REC-webauthn-2-20210408/#fig-attStructs">https://www.w3.org/TR/2021/REC-webauthn-2-20210408/#fig-attStructs</a>.</para>
    /// </summary>
    internal unsafe byte* pbAuthenticatorData;
    /// <summary>
    /// <para>Size of the <i>pbAttestation</i> member.</para>
    /// </summary>
    internal uint cbAttestation;
    /// <summary>
    /// <para>Cryptographic Attestation (or signature) of WEBAUTHN_CREDENTIAL_ATTESTATION with some or all fields.</para>
    /// </summary>
    internal unsafe byte* pbAttestation;
    /// <summary>
    /// <para>Type indicating whether attestation is decoded. if set to WEBAUTHN_ATTESTATION_DECODE_COMMON, then standard decode rouitnes have be performed on Attestation data and the common fields made available below. if set to WEBAUTHN_ATTESTATION_DECODE_NONE, then no decoding is performed.</para>
    /// </summary>
    internal uint dwAttestationDecodeType;
    /// <summary>
    /// <para>Various attestation fields that is always present with all WebAuthN attestation types decoded per the following types:.</para>
    /// <para>WEBAUTHN_ATTESTATION_DECODE_COMMON; Decoded attenstation.</para>
    /// <para>WEBAUTHN_ATTESTATION_DECODE_NONE; NULL</para>
    /// </summary>
    internal unsafe void* pvAttestationDecode;
    /// <summary>
    /// <para>Size of the <i>pbAttestationObject</i> member.</para>
    /// </summary>
    internal uint cbAttestationObject;
    /// <summary>
    /// <para>WebAuthN attestation encoded in CBOR as in <a href="https://www.w3.org/TR/2021/REC-webauthn-2-20210408/#sctn-attestation">https://www.w3.org/TR/2021/REC-webauthn-2-20210408/#sctn-attestation</a></para>
    /// </summary>
    internal unsafe byte* pbAttestationObject;
    /// <summary>
    /// <para>Size of the <i>pbCredentialId</i> member.</para>
    /// </summary>
    internal uint cbCredentialId;
    /// <summary>
    /// <para>Indicates credential ID for newly created credential.</para>
    /// </summary>
    internal unsafe byte* pbCredentialId;
    /// <summary>
    /// <para>Clientdata extension outputs, as viewed by the client. Can include outputs from miscellaneous extensions.</para>
    /// </summary>
    internal WEBAUTHN_EXTENSIONS Extensions;
    /// <summary>
    /// <para>Returned by getTransports from <a href="https://www.w3.org/TR/webauthn-2/#sctn-authenticator-transport">https://www.w3.org/TR/webauthn-2/#sctn-authenticator-transport</a>.</para>
    /// </summary>
    internal uint dwUsedTransport;
    /// <summary>
    /// <para>Indicates that an enterprise attestation was returned and the RP can pass its <a href="https://www.w3.org/TR/webauthn-2/#sctn-rp-id">https://www.w3.org/TR/webauthn-2/#sctn-rp-id</a> along with the credential ID to verify the enterprise agrees.</para>
    /// </summary>
    internal BOOL bEpAtt;
    /// <summary>
    /// <para>Indicates that large blob write is supported for the newly generated credential.</para>
    /// </summary>
    internal BOOL bLargeBlobSupported;
    /// <summary>
    /// <para>Indicates that the resident key is requested and whether the platform managed to create it successfully as a discoverable credential.</para>
    /// </summary>
    internal BOOL bResidentKey;
}
