/*
 * Turns an NTSTATUS logon result into a localized CpStrings message. A nonzero substatus is used
 * in place of the status and checked against twelve known failure codes. Any other value gets the
 * generic LogonFailed text.
 */
namespace Misaria.Norterel.FidoStandalone.CredentialProvider.Properties
{
    /// <summary>
    /// Maps LSA/NTSTATUS logon failure codes to NorteRel standalone CP messages.
    /// </summary>
    internal static class CpFailureText
    {
        /// <summary>
        /// Resolve user-visible failure text from NTSTATUS (and optional substatus).
        /// </summary>
        public static string ForNtStatus(uint ntStatus, uint ntSubstatus = 0)
        {
            // If the substatus is nonzero it replaces the status completely. For example, status
            // 0xC000006E with substatus 0xC0000072 yields AccountDisabled, not AccountRestriction.
            // A substatus of 0 falls back to ntStatus.
            uint code = ntSubstatus != 0 ? ntSubstatus : ntStatus;

            // Each message is looked up through the resource manager when the method is called, so
            // it follows CpStrings.Culture, or the current UI culture when that is null.
            switch (code)
            {
                // STATUS_NO_SUCH_USER
                case 0xC0000064:
                    return CpStrings.AccountNotFound;
                // STATUS_WRONG_PASSWORD
                case 0xC000006A:
                    return CpStrings.WrongPassword;
                // STATUS_PASSWORD_RESTRICTION
                case 0xC000006C:
                    return CpStrings.PasswordRestriction;
                // STATUS_ACCOUNT_RESTRICTION
                case 0xC000006E:
                    return CpStrings.AccountRestriction;
                // STATUS_INVALID_LOGON_HOURS
                case 0xC000006F:
                    return CpStrings.InvalidLogonHours;
                // STATUS_INVALID_WORKSTATION
                case 0xC0000070:
                    return CpStrings.InvalidWorkstation;
                // STATUS_PASSWORD_EXPIRED
                case 0xC0000071:
                    return CpStrings.PasswordExpired;
                // STATUS_ACCOUNT_DISABLED
                case 0xC0000072:
                    return CpStrings.AccountDisabled;
                // STATUS_LOGON_TYPE_NOT_GRANTED
                case 0xC000015B:
                    return CpStrings.LogonTypeNotGranted;
                // STATUS_ACCOUNT_EXPIRED
                case 0xC0000193:
                    return CpStrings.AccountExpired;
                // STATUS_PASSWORD_MUST_CHANGE
                case 0xC0000224:
                    return CpStrings.PasswordMustChange;
                // STATUS_ACCOUNT_LOCKED_OUT
                case 0xC0000234:
                    return CpStrings.AccountLockedOut;
                // The generic message covers any code not in the table. This includes a code of 0,
                // and a nonzero substatus that is not listed even when the status itself is.
                default:
                    return CpStrings.LogonFailed;
            }
        }
    }
}
