/*
 * Gives each transport its own bit, so several transports combine by bitwise OR into one value.
 */
using System;

namespace Misaria.Norterel.WinWebAuthnApi
{
    /// <summary>
    /// Defines CTAP transport methods.
    /// </summary>
    [Flags]
    public enum WinWebAuthnAuthenticatorCtapTransport : uint
    {
        Usb = 1,
        Nfc = 2,
        Ble = 4,
        Test = 8,
        Internal = 16,
        Hybrid = 32,
        /// <summary>
        /// Equals 63 (1+2+4+8+16+32); ANDing with it keeps only the six known transport bits.
        /// </summary>
        FlagsMask = Usb | Nfc | Ble | Test | Internal | Hybrid,
    }
}
