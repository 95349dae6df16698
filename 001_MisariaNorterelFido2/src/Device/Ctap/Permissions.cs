namespace Misaria.Norterel.Fido2.Device.Ctap
{
    /// <summary>
    /// CTAP 2.1 pinUvAuthToken permission bits.
    /// </summary>
    public enum Permissions : uint
    {
        makeCredential = 0x01,
        getAssertion = 0x02,
    }
}
