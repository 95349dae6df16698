/*
 * Supplies a new PIN, plus the current PIN when needOldPin is true.
 */
namespace Misaria.Norterel.Fido2.Data
{
    public interface IPinSettingParameterProvider
    {
        PinSettingParameter GetPinSettingParameter(bool needOldPin);
    }
}
