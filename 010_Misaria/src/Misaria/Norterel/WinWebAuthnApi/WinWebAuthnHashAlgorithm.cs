namespace Misaria.Norterel.WinWebAuthnApi
{
    /// <summary>
    /// Defines the hash algorithms supported by WebAuthn.
    /// </summary>
    public enum WinWebAuthnHashAlgorithm
    {
        /// <summary>
        /// Without explicit values these number from zero, so reordering changes every value.
        /// </summary>
        Unknown,
        Sha256,
        Sha384,
        Sha512
    }
}
