/*
 * Holds the new PIN and, when a change needs it, the current one.
 */
namespace Misaria.Norterel.Fido2.Data
{
    public class PinSettingParameter
    {
        public string NewPin { get; set; }
        public string CurrentPin { get; set; }
    }
}
