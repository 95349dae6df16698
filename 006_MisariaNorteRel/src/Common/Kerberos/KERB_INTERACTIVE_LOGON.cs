/*
 * Mirrors the Kerberos interactive logon record: a message type followed by domain, user and
 * password as UNICODE_STRING values. The constructor picks the message type from the usage
 * scenario. It copies each string into unmanaged memory through UnicodeString, which the struct
 * never frees itself, so whoever owns the struct disposes the three strings.
 */
using CredProvider.NET.Interop2;
using System.Runtime.InteropServices;

namespace Misaria.NorteRel.Common.Kerberos
{
    /// <summary>
    /// KERB_INTERACTIVE_LOGON.
    /// </summary>
    [ComConversionLoss]
    public struct KERB_INTERACTIVE_LOGON
    {
        /// <summary>MessageType.</summary>
        public KERB_LOGON_SUBMIT_TYPE MessageType;

        /// <summary>LogonDomainName.</summary>
        public UnicodeString LogonDomainName;

        /// <summary>UserName.</summary>
        public UnicodeString UserName;

        /// <summary>Password.</summary>
        public UnicodeString Password;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="logonDomainName">logonDomainName.</param>
        /// <param name="userName">userName.</param>
        /// <param name="password">password.</param>
        /// <param name="cpus">cpus.</param>
        public KERB_INTERACTIVE_LOGON(string logonDomainName, string userName, string password, _CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus)
        {
            // Assigned before the switch so the field is set for scenarios with no case, such as
            // change-password, which keep the default.
            MessageType = default(KERB_LOGON_SUBMIT_TYPE);
            switch (cpus)
            {
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION:
                    MessageType = KERB_LOGON_SUBMIT_TYPE.KerbWorkstationUnlockLogon;
                    break;
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON:
                    MessageType = KERB_LOGON_SUBMIT_TYPE.KerbInteractiveLogon;
                    break;
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI:
                    MessageType = default(KERB_LOGON_SUBMIT_TYPE);
                    break;
            }

            // Length is twice the character count: for "bob" Length is 6 and MaximumLength 8.
            LogonDomainName = new UnicodeString(logonDomainName);
            UserName = new UnicodeString(userName);
            Password = new UnicodeString(password);
        }
    }
}
