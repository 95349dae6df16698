/*
 * Write-only PIN token and protocol that are set on request parameters before they are encoded.
 */
namespace Misaria.Norterel.Fido2.Data
{
    public interface IPinInfoSetable
    {
        byte[] PinToken { set; }
        int PinProtocol { set; }
    }
}
