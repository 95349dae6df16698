namespace Misaria.Norterel.WinWebAuthnApi
{
    /// <summary>
    /// Defines how attestation data is decoded, if at all.
    /// </summary>
    public enum WinWebAuthnAttestationDecodeType : uint
    {
        /// <summary>
        /// Matches dwAttestationDecodeType; with None, pvAttestationDecode is NULL.
        /// </summary>
        None = 0u,
        Common = 1u,
    }
}
