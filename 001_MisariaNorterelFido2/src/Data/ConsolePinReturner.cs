/*
 * Prompts on the console on every call and caches nothing.
 */
using System;

namespace Misaria.Norterel.Fido2.Data
{
    public class ConsolePinReturner : IPinReturnable
    {
        /// <summary>
        /// Single shared PinParameter wrapping one instance.
        /// </summary>
        private static PinParameter pinParam = 
            new PinParameter { PinReturner = new ConsolePinReturner() };

        public static PinParameter GetPinParameter()
        {
            return pinParam;
        }

        public string Prompt { get; set; } = "Input PIN:";

        public string GetPin()
        {
            Console.Write(Prompt);
            return Console.ReadLine();
        }
    }
}
