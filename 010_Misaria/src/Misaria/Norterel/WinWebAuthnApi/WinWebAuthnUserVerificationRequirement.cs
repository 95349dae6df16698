namespace Misaria.Norterel.WinWebAuthnApi
{
    /// <summary>
    /// Defines the user verification requirements.
    /// </summary>
    public enum WinWebAuthnUserVerificationRequirement : uint
    {
        /// <summary>
        /// Written as the uint dwUserVerificationRequirement field; zero leaves the choice open.
        /// </summary>
        Any = 0,
        Required = 1,
        Preferred = 2,
        Discouraged = 3,
    }
}
