namespace Misaria.Norterel.Fido2.Device.Ctap
{
    /// <summary>
    /// Keys of the authenticatorGetAssertion request map.
    /// </summary>
    public enum Ctap2RequestKeys : ushort
    {
        allowList = 0x03,
    }
}
