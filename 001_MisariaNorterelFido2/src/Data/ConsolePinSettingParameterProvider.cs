/*
 * Reads PIN values from the console, asking for the current PIN only when needOldPin is true and
 * then for the new PIN.
 */
using System;

namespace Misaria.Norterel.Fido2.Data
{
    public class ConsolePinSettingParameterProvider : IPinSettingParameterProvider
    {
        public PinSettingParameter GetPinSettingParameter(bool needOldPin)
        {
            PinSettingParameter result = new PinSettingParameter();
            // When this is false, CurrentPin stays null.
            if (needOldPin)
            {
                Console.Write("Current PIN:");
                result.CurrentPin = Console.ReadLine();
            }
            Console.Write("New PIN:");
            result.NewPin = Console.ReadLine();

            return result;
        }
    }
}
