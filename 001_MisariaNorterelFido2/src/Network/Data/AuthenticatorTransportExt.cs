/*
 * Maps AuthenticatorTransport values to their wire strings ("usb", "nfc", "ble", "hybrid",
 * "unknown") and back, using one dictionary for both directions.
 */
using System.Collections.Generic;

namespace Misaria.Norterel.Fido2.Network.Data
{
    /// <summary>
    /// https://www.w3.org/TR/2019/REC-webauthn-1-20190304/#attdef-transport
    /// </summary>
    public static class AuthenticatorTransportExt
    {
        /// <summary>
        /// Name map.
        /// </summary>
        private static Dictionary<AuthenticatorTransport, string> nameMap = new Dictionary<AuthenticatorTransport, string>()
        {
            { AuthenticatorTransport.Unknown, "unknown" },
            { AuthenticatorTransport.Usb, "usb" },
            { AuthenticatorTransport.Nfc, "nfc" },
            { AuthenticatorTransport.Ble, "ble" },
            { AuthenticatorTransport.Hybrid, "hybrid" }
        };


        /// <summary>
        /// Decode name into AuthenticatorTransport.
        /// </summary>
        /// <param name="name">name.</param>
        /// <returns>AuthenticatorTransport</returns>
        public static AuthenticatorTransport Decode(string name)
        {
            // Names are compared by exact, case-sensitive match, so "USB", null or an unlisted
            // transport name decodes to Unknown instead of throwing.
            foreach (var item in nameMap)
                if (item.Value == name)
                    return item.Key;
            return AuthenticatorTransport.Unknown;
        }

        /// <summary>
        /// Get name.
        /// </summary>
        /// <param name="transport">AuthenticatorTransport.</param>
        /// <returns>name</returns>
        public static string GetName(this AuthenticatorTransport transport)
        {
            // Throws KeyNotFoundException for any enum value that has no entry in nameMap.
            return nameMap[transport];
        }

    }
}
