/*
 * Asks for a PIN on the console once and returns that same value on later calls until ClearCache
 * empties the cache.
 */
using System;

namespace Misaria.Norterel.Fido2.Data
{
    public class CachedConsolePinReturner : IPinReturnable
    {
        /// <summary>
        /// Shared instance returned by GetPinParameter, so every caller of it shares one cache.
        /// </summary>
        private static PinParameter pinParam = 
            new PinParameter { PinReturner = new CachedConsolePinReturner() };

        public static PinParameter GetPinParameter()
        {
            return pinParam;
        }

        private string cachedPin;
        private object lockObj = new object();

        public string Prompt { get; set; } = "Input PIN:";

        public void ClearCache()
        {
            lock (lockObj)
            {
                cachedPin = null;
            }
        }

        public string GetPin()
        {
            // The check outside the lock skips locking once a PIN is cached. The second check
            // inside the lock stops two threads from both prompting.
            if (cachedPin == null)
            {
                lock (lockObj)
                {
                    if (cachedPin == null)
                    {
                        Console.Write(Prompt);
                        cachedPin = Console.ReadLine();
                    }
                }
            }
            return cachedPin;
        }
    }
}
