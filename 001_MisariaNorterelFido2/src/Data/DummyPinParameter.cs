/*
 * A PinParameter subclass that adds nothing and behaves exactly like its base.
 */
namespace Misaria.Norterel.Fido2.Data
{
    public class DummyPinParameter : PinParameter
    {

    }
}
