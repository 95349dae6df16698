/*
 * Returns the PIN given at construction, unchanged, on every call.
 */
namespace Misaria.Norterel.Fido2.Data
{
    public class SimpleStringPinReturner : IPinReturnable
    {
        private string pin;

        public SimpleStringPinReturner(string pin)
        {
            this.pin = pin;
        }

        public string GetPin()
        {
            return pin;
        }
    }
}
