/*
 * ISO 7816 status words, stored as 16-bit values. 0x9000 does not fit in a short, so unchecked
 * turns SwNoError into a negative short. Raw unsigned values must get the same cast before they
 * are compared.
 */
namespace Misaria.Norterel.Fido2.Device.Hid
{
    public enum HidResponseStatus : short
    {
        SwAppletSelectFailed = 0x6999,
        SwBytesRemaining00 = 0x6100,
        SwClaNotSupported = 0x6E00,
        SwCommandChainingNotSupported = 0x6884,
        SwCommandNotAllowed = 0x6986,
        SwConditionsNotSatisfied = 0x6985,
        SwCorrectLength00 = 0x6C00,
        SwDataInvalid = 0x6984,
        SwFileFull = 0x6A84,
        SwFileInvalid = 0x6983,
        SwFileNotFound = 0x6A82,
        SwFuncNotSupported = 0x6A81,
        SwIncorrectP1P2 = 0x6A86,
        SwInsNotSupported = 0x6D00,
        SwLastCommandExpected = 0x6883,
        SwLogicalChannelNotSupported = 0x6881,
        SwNoError = unchecked((short)0x9000),
        SwRecordNotFound = 0x6A83,
        SwSecureMessagingNotSupported = 0x6882,
        SwSecurityStatusNotSatisfied = 0x6982,
        SwUnknown = 0x6F00,
        SwWarningStateUnchanged = 0x6200,
        SwWrongData = 0x6A80,
        SwWrongLength = 0x6700,
        SwWrongP1P2 = 0x6B00,
    }
}
