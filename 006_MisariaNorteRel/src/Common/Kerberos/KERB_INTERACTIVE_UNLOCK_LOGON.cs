/*
 * Wraps a KERB_INTERACTIVE_LOGON with a logon ID to form the unlock-logon record that
 * KerberosHelper.KerbInteractiveUnlockLogonPack flattens into one buffer. The constructor zeroes
 * the ID and passes every argument straight to the inner logon's constructor.
 */
using CredProvider.NET.Interop2;
using System.Runtime.InteropServices;

namespace Misaria.NorteRel.Common.Kerberos
{
    /// <summary>
    /// KERB_INTERACTIVE_UNLOCK_LOGON.
    /// </summary>
    [ComConversionLoss]
    public struct KERB_INTERACTIVE_UNLOCK_LOGON
    {
        /// <summary>Logon.</summary>
        public KERB_INTERACTIVE_LOGON Logon;

        /// <summary>LogonId.</summary>
        public LUID LogonId;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="logonDomainName">logonDomainName.</param>
        /// <param name="userName">userName.</param>
        /// <param name="password">password.</param>
        /// <param name="cpus">cpus.</param>
        public KERB_INTERACTIVE_UNLOCK_LOGON(string logonDomainName, string userName, string password, _CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus)
        {
            // The ID is always zero here, whatever the scenario.
            LogonId.HighPart = 0;
            LogonId.LowPart = 0;
            Logon = new KERB_INTERACTIVE_LOGON(logonDomainName, userName, password, cpus);
        }
    }
}
