namespace Misaria.Norterel.WinWebAuthnApi
{
    /// <summary>
    /// Defines how an authenticator should be attached to the client device.
    /// </summary>
    public enum WinWebAuthnAuthenticatorAttachment : uint
    {
        /// <summary>
        /// Zero is the default, letting any authenticator handle the operation; values go into
        /// dwAuthenticatorAttachment.
        /// </summary>
        Any = 0,
        Platform = 1,
        CrossPlatform = 2,
        CrossPlatformU2fV2 = 3,
    }
}
