/*
 * Stores a PIN source rather than a string. Each read of Pin asks PinReturner again, and each
 * write wraps the value in a SimpleStringPinReturner.
 */
namespace Misaria.Norterel.Fido2.Data
{
    public class PinParameter : IPinParameter
    {
        public string Pin
        {
            get
            {
                // Returns null when no returner is set.
                return PinReturner?.GetPin();
            }
            set
            {
                // Writing null clears the returner, so later reads return null.
                if (value != null)
                {
                    PinReturner = new SimpleStringPinReturner(value);
                }
                else
                {
                    PinReturner = null;
                }
            }
        }
        public IPinReturnable PinReturner { get; set; }
    }
}
