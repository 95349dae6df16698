/*
 * Turns a raw unsigned NTSTATUS value into a symbol name and a readable message by looking it up
 * in a fixed table built once when the class is first used. Resolve is the only entry point: on an
 * exact key match it returns the stored entry, and otherwise it builds a new entry that shows the
 * code in hex. No method modifies the table after it is built.
 */
using System.Collections.Generic;

namespace Misaria.Norterel.FidoStandalone.Common.Logging
{
    /// <summary>
    /// Mapping of NTSTATUS error codes (common codes for Windows logon) to messages/symbol names.
    /// </summary>
    public static class NtStatusMessages
    {
        /// <summary>
        /// Entry is a struct, so Resolve returns a copy, and changing its fields never alters the
        /// stored table entry.
        /// </summary>
        public struct Entry
        {
            public string Symbol;
            public string Message;
        }

        /// <summary>
        /// Each key must appear only once, because a duplicate in this initializer would make Add
        /// throw during type initialization. Keys are unsigned, so a code held as a signed int must
        /// be cast to uint with its bits kept unchanged, such as 0xC000006D, or the lookup will
        /// miss.
        /// </summary>
        private static readonly Dictionary<uint, Entry> Map = new Dictionary<uint, Entry>
        {
            { 0x00000000, new Entry { Symbol = "STATUS_SUCCESS",                   Message = "The logon was successful." } },
            { 0xC0000003, new Entry { Symbol = "STATUS_INVALID_INFO_CLASS",        Message = "The specified information class is not a valid information class for the specified object." } },

            { 0xC0000064, new Entry { Symbol = "STATUS_NO_SUCH_USER",              Message = "The specified account does not exist." } },
            { 0xC000006A, new Entry { Symbol = "STATUS_WRONG_PASSWORD",            Message = "The password is invalid." } },
            { 0xC000006C, new Entry { Symbol = "STATUS_PASSWORD_RESTRICTION",      Message = "When trying to update a password, this status indicates that some password update rule was violated." } },
            { 0xC000006D, new Entry { Symbol = "STATUS_LOGON_FAILURE",             Message = "The logon attempt failed." } },
            { 0xC000006E, new Entry { Symbol = "STATUS_ACCOUNT_RESTRICTION",       Message = "The user name and authentication information are correct, but some user account restriction (such as a time-of-day restriction) prevented authentication." } },
            { 0xC000006F, new Entry { Symbol = "STATUS_INVALID_LOGON_HOURS",       Message = "The user account has time restrictions and cannot be logged on to at this time." } },
            { 0xC0000070, new Entry { Symbol = "STATUS_INVALID_WORKSTATION",       Message = "The user is not allowed to log on to the specified workstation." } },
            { 0xC0000071, new Entry { Symbol = "STATUS_PASSWORD_EXPIRED",          Message = "The password has expired." } },
            { 0xC0000072, new Entry { Symbol = "STATUS_ACCOUNT_DISABLED",          Message = "The account is currently disabled." } },

            { 0xC000009A, new Entry { Symbol = "STATUS_INSUFFICIENT_RESOURCES",    Message = "Insufficient system resources exist to complete the API." } },

            { 0xC000015B, new Entry { Symbol = "STATUS_LOGON_TYPE_NOT_GRANTED",    Message = "The requested logon type is not granted on this computer." } },

            { 0xC0000193, new Entry { Symbol = "STATUS_ACCOUNT_EXPIRED",           Message = "The user account has expired." } },
            { 0xC0000224, new Entry { Symbol = "STATUS_PASSWORD_MUST_CHANGE",      Message = "The user must change the password at the next logon." } },
            { 0xC0000234, new Entry { Symbol = "STATUS_ACCOUNT_LOCKED_OUT",        Message = "The account is locked out." } },
        };

        /// <summary>
        /// The match is on the whole 32-bit value, with no masking of severity or facility bits, so
        /// only the listed codes resolve to named entries.
        /// </summary>
        public static Entry Resolve(uint ntStatus)
        {
            if (Map.TryGetValue(ntStatus, out var entry))
            {
                return entry;
            }
            // X8 pads the code to eight uppercase hex digits, so an unlisted 0x5 becomes
            // "(0x00000005)". Every unknown code gets the same fixed message.
            return new Entry
            {
                Symbol = $"(0x{ntStatus:X8})",
                Message = "An error that does not match any of the above occurred."
            };
        }
    }
}
