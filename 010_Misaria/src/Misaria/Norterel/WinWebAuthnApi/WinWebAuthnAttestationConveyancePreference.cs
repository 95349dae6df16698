namespace Misaria.Norterel.WinWebAuthnApi
{
    /// <summary>
    /// Defines the attestation type used during credential creation.
    /// </summary>
    public enum WinWebAuthnAttestationConveyancePreference : uint
    {
        /// <summary>
        /// Values are passed as the uint dwAttestationConveyancePreference field, so numbers must
        /// not change.
        /// </summary>
        Any = 0,
        None = 1,
        Direct = 3,
        Indirect = 2,
    }
}
