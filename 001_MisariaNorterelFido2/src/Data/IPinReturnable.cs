/*
 * Supplies a PIN on demand; PinParameter calls it on each read of Pin.
 */
namespace Misaria.Norterel.Fido2.Data
{
    public interface IPinReturnable
    {
        string GetPin();
    }
}
