namespace Misaria.Norterel.WinWebAuthnApi
{
    /// <summary>
    /// Defines the COSE algorithm identifiers of a credential parameter.
    /// </summary>
    public enum WinWebAuthnAlgorithm
    {
        ES256 = -7,
        ES384 = -35,
        ES512 = -36,
        RS256 = -257,
        RS384 = -258,
        RS512 = -259,
        PS256 = -37,
        PS384 = -38,
        PS512 = -39,
    }
}
