namespace Misaria.Norterel.WinWebAuthnApi
{
    /// <summary>
    /// Defines the type of credential.
    /// </summary>
    public enum WinWebAuthnPublicKeyCredentialType
    {
        /// <summary>
        /// Zero is the default for an unset field, so it stands for no chosen type.
        /// </summary>
        Unknown = 0,
        PublicKey = 1,
    }
}
