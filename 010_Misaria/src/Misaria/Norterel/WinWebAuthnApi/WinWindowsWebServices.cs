/*
 * Holds request and result data for WebAuthn register and sign-in operations as plain managed
 * classes, and converts several of their enums to and from their WebAuthn string names. Each
 * converter class keeps one static dictionary from enum value to name. Name lookups use that
 * dictionary in one of two ways: some index it directly and throw for an unlisted value, while
 * others check for the key first and return null. Reverse lookups scan the same dictionary for a
 * matching name and fall back to a default enum value when none matches.
 */
using System.Collections.Generic;
using Windows.Win32.Foundation;

namespace Misaria.Norterel.WinWebAuthnApi
{
    #region public class WinWebAuthnClientData
    public class WinWebAuthnClientData
    {
        public string ClientDataJSON { get; set; }
        public WinWebAuthnHashAlgorithm HashAlgId { get; set; }
    }
    #endregion
    #region public static class WinWebAuthnHashAlgorithmExt
    public static class WinWebAuthnHashAlgorithmExt
    {
        private static readonly Dictionary<WinWebAuthnHashAlgorithm, string?> nameMap = new()
        {
            {WinWebAuthnHashAlgorithm.Unknown,null },
            {WinWebAuthnHashAlgorithm.Sha256,"SHA-256" },
            {WinWebAuthnHashAlgorithm.Sha384,"SHA-384" },
            {WinWebAuthnHashAlgorithm.Sha512,"SHA-512" },
        };

        public static string? ToRawString(this WinWebAuthnHashAlgorithm hashAlg)
        {
            // The dictionary indexer throws KeyNotFoundException for any enum value that is not
            // listed. Unknown is listed with a null name, so it returns null instead of throwing;
            // for example, Sha384 returns "SHA-384".
            return nameMap[hashAlg];
        }
    }
    #endregion
    #region public class WinWebAuthnGetAssertionOptions
    public class WinWebAuthnGetAssertionOptions
    {
        public uint TimeoutMilliseconds { get; set; }
        public WinWebAuthnCredential[] CredentialList { get; set; }
        public WinWebAuthnExtension[] Extensions;
        public WinWebAuthnAuthenticatorAttachment AuthenticatorAttachment { get; set; }
        public WinWebAuthnUserVerificationRequirement UserVerificationRequirement { get; set; }
        public WinWebAuthnHmacSecretSaltValues? HmacSecretSaltValues { get; set; }
        public bool BrowserInPrivateMode { get; set; }
    }
    #endregion
    #region public class WinWebAuthnMakeCredentialOptions
    public class WinWebAuthnMakeCredentialOptions
    {
        public uint TimeoutMilliseconds { get; set; }
        public WinWebAuthnCredential[] CredentialList { get; set; }
        public WinWebAuthnExtension[] Extensions;
        public WinWebAuthnAuthenticatorAttachment AuthenticatorAttachment { get; set; }
        public bool RequireResidentKey { get; set; }
        public WinWebAuthnUserVerificationRequirement UserVerificationRequirement { get; set; }
        public WinWebAuthnAttestationConveyancePreference AttestationConveyancePreference { get; set; }
        public WinWebAuthnEnterpriseAttestation EnterpriseAttestation { get; set; }
        public bool PreferResidentKey { get; set; }
        public bool BrowserInPrivateMode { get; set; }
    }
    #endregion
    #region public class WinWebAuthnRpEntityInfo
    public class WinWebAuthnRpEntityInfo
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Icon { get; set; }
    }
    #endregion
    #region public class WinWebAuthnUserEntityInfo
    public class WinWebAuthnUserEntityInfo
    {
        public byte[]? Id { get; set; }
        public string? Name { get; set; }
        public string? Icon { get; set; }
        public string? DisplayName { get; set; }
    }
    #endregion
    #region public class WinWebAuthnCredentialParameter
    public class WinWebAuthnCredentialParameter
    {
        public WinWebAuthnPublicKeyCredentialType CredentialType { get; set; }
        public WinWebAuthnAlgorithm Alg { get; set; }
    }
    #endregion
    #region public static class WinWebAuthnUserVerificationRequirementExt
    public static class WinWebAuthnUserVerificationRequirementExt
    {
        /// <summary>
        /// Decode and GetName both use this one table, so adding a pair here makes the name work in
        /// both directions.
        /// </summary>
        private static Dictionary<WinWebAuthnUserVerificationRequirement, string?> nameMap = new()
        {
            {WinWebAuthnUserVerificationRequirement.Discouraged,"discouraged" },
            {WinWebAuthnUserVerificationRequirement.Preferred,"preferred" },
            {WinWebAuthnUserVerificationRequirement.Required,"required" },
            {WinWebAuthnUserVerificationRequirement.Any,"any" },
        };

        /// <summary>
        /// Scans every pair and compares with string ==, which is ordinal and case-sensitive. A
        /// null or unmatched name falls back to Any, which is also what "any" decodes to. So
        /// "Required" and "any" both give Any, and only the exact "required" gives Required.
        /// </summary>
        public static WinWebAuthnUserVerificationRequirement Decode(string name)
        {
            foreach (var kv in nameMap)
            {
                if (kv.Value == name)
                {
                    return kv.Key;
                }
            }
            return WinWebAuthnUserVerificationRequirement.Any;
        }

        /// <summary>
        /// All four listed values return their name; any other value makes the indexer throw
        /// KeyNotFoundException rather than returning null.
        /// </summary>
        public static string? GetName(this WinWebAuthnUserVerificationRequirement requirement)
        {
            return nameMap[requirement];
        }
    }
    #endregion
    #region public class WinWebAuthnAssertion
    public class WinWebAuthnAssertion
    {
        public byte[]? AuthenticatorData { get; set; }
        public byte[]? Signature { get; set; }
        public byte[]? UserId { get; set; }
        public WinWebAuthnCredential? Credential { get; set; }
        public WinWebAuthnExtension[]? Extensions { get; set; }
        public byte[]? UnsignedExtensionOutputs { get; set; }
        public WinWebAuthnHmacSecretSalt? HmacSecret { get; set; }
    }
    #endregion
    #region public class WinWebAuthnCredentialAttestation
    public class WinWebAuthnCredentialAttestation
    {
        public string? FormatType { get; set; }
        public byte[]? AuthenticatorData { get; set; }
        public byte[]? Attestation { get; set; }
        public WinWebAuthnAttestationDecodeType AttestationDecodeType { get; set; }
        public byte[]? AttestationObject { get; set; }
        public byte[]? CredentialId { get; set; }
        public WinWebAuthnExtension[]? Extensions { get; set; }
        public WinWebAuthnAuthenticatorCtapTransport UsedTransport { get; set; }
        public bool IsEnterpriseAttestated { get; set; }
        public bool IsLargeBlobSupported { get; set; }
        public bool IsResidentKey { get; set; }
    }
    #endregion
    #region public class WinWebAuthnCredential
    public class WinWebAuthnCredential
    {
        public byte[]? Id { get; set; }
        public WinWebAuthnPublicKeyCredentialType CredentialType { get; set; }
    }
    #endregion
    #region public class WinWebAuthnCredentialEx
    /// <summary>
    /// Adds the transports the credential can be reached over to the id and type inherited from
    /// WinWebAuthnCredential.
    /// </summary>
    public class WinWebAuthnCredentialEx : WinWebAuthnCredential
    {
        public WinWebAuthnAuthenticatorCtapTransport Transports { get; set; }
    }
    #endregion
    #region public static class WinWebAuthnPublicKeyCredentialTypeExt
    public static class WinWebAuthnPublicKeyCredentialTypeExt
    {
        private static Dictionary<WinWebAuthnPublicKeyCredentialType, string?> nameMap = new()
        {
            {WinWebAuthnPublicKeyCredentialType.Unknown,"unknown"},
            {WinWebAuthnPublicKeyCredentialType.PublicKey,"public-key"}
        };

        /// <summary>
        /// The ContainsKey guard makes an unlisted value return null instead of throwing, which
        /// differs from the user-verification GetName.
        /// </summary>
        public static string? GetName(this WinWebAuthnPublicKeyCredentialType type)
        {
            if (!nameMap.ContainsKey(type))
            {
                return null;
            }
            return nameMap[type];
        }

        /// <summary>
        /// Matches with ordinal, case-sensitive string equality, so "public-key" gives PublicKey.
        /// Every other name, including null and "PUBLIC-KEY", gives Unknown, which is the same
        /// result as the name "unknown"; the caller cannot tell those cases apart.
        /// </summary>
        public static WinWebAuthnPublicKeyCredentialType GetCredentialTypeByName(string name)
        {
            foreach (var pair in nameMap)
            {
                if (pair.Value == name)
                {
                    return pair.Key;
                }
            }
            return WinWebAuthnPublicKeyCredentialType.Unknown;
        }
    }
    #endregion
    #region public static class WinWebAuthnAuthenticatorCtapTransportExt
    public static class WinWebAuthnAuthenticatorCtapTransportExt
    {
        /// <summary>
        /// FlagsMask is a key with a null name, so GetName returns null for it, the same as for a
        /// value that has no entry at all.
        /// </summary>
        private static readonly Dictionary<WinWebAuthnAuthenticatorCtapTransport, string?> nameValueConv = new()
        {
            {WinWebAuthnAuthenticatorCtapTransport.Usb,"usb" },
            {WinWebAuthnAuthenticatorCtapTransport.Nfc,"nfc" },
            {WinWebAuthnAuthenticatorCtapTransport.Ble,"ble" },
            {WinWebAuthnAuthenticatorCtapTransport.Test,"test" },
            {WinWebAuthnAuthenticatorCtapTransport.Internal,"internal" },
            {WinWebAuthnAuthenticatorCtapTransport.Hybrid,"hybrid" },
            {WinWebAuthnAuthenticatorCtapTransport.FlagsMask,null }
        };

        /// <summary>
        /// Looks up the exact enum value. A value that equals no key returns null through the
        /// guard, and FlagsMask returns its stored null; a null result therefore does not show
        /// which of the two cases occurred.
        /// </summary>
        public static string? GetName(this WinWebAuthnAuthenticatorCtapTransport transport)
        {
            if (!nameValueConv.ContainsKey(transport))
            {
                return null;
            }
            return nameValueConv[transport];
        }
    }
    #endregion
    #region public class WinWebAuthnHmacSecretSaltValues
    public class WinWebAuthnHmacSecretSaltValues
    {
        public WinWebAuthnHmacSecretSalt? GlobalHmacSalt { get; set; }
    }
    #endregion
    #region public class WinWebAuthnHmacSecretSalt
    public class WinWebAuthnHmacSecretSalt
    {
        public byte[]? First { get; set; }
        public byte[]? Second { get; set; }
    }
    #endregion
    #region public class WinWebAuthnExtension
    public class WinWebAuthnExtension
    {
        public string? ExtensionIdentifier { get; set; }
        public byte[]? Extension { get; set; }
    }
    #endregion
}
