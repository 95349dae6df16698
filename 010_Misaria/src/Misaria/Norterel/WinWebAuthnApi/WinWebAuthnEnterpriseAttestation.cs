namespace Misaria.Norterel.WinWebAuthnApi
{
    /// <summary>
    /// Defines how enterprise attestation is requested.
    /// </summary>
    public enum WinWebAuthnEnterpriseAttestation : uint
    {
        /// <summary>
        /// Written as the uint dwEnterpriseAttestation field; zero requests no enterprise
        /// attestation.
        /// </summary>
        None = 0,
        VendorFacilitated = 1,
        PlatformManaged = 2,
    }
}
