/*
 * Defines integer event identifiers grouped in blocks of a hundred, with success and failure codes
 * at adjacent numbers. The 1100 to 1601 range covers FIDO, password, registration, recovery code,
 * master key and manual-entry logon outcomes. The 2100 to 2912 range covers sessions, locks on
 * device removal, service start and stop, and license file checks. The 3100 to 3701 range covers
 * administrative actions: export, import, recovery codes, support bundles, master keys,
 * credentials and license import.
 */
namespace Misaria.Norterel.FidoStandalone.Common.Logging
{
    public static class NorteRelEventIds
    {
        /// <summary>
        /// In the authentication groups, success ends in 00, specific failures count up from 10,
        /// and 99 is the catch-all failure, for example 1100 and 1199 here.
        /// </summary>
        public const int FidoAuthSuccess = 1100;
        public const int FidoAuthFailWrongPin = 1110;
        public const int FidoAuthFailCanceled = 1111;
        public const int FidoAuthFailTimeout = 1112;
        public const int FidoAuthFailNotRegistered = 1113;
        public const int FidoAuthFailServiceUnavailable = 1114;
        public const int FidoAuthFailOther = 1199;

        public const int LogonSuccess = 1200;
        public const int LogonFailure = 1201;

        public const int PasswordLogonSuccess = 1210;
        public const int PasswordLogonFailure = 1211;

        public const int CpFidoRegistrationSuccess = 1300;
        public const int CpFidoRegistrationFailure = 1301;

        public const int RecoveryCodeLogonSuccess = 1400;
        public const int RecoveryCodeLogonFailure = 1401;

        public const int MasterKeyAuthSuccess = 1500;
        public const int MasterKeyAuthFailWrongPin = 1510;
        public const int MasterKeyAuthFailCanceled = 1511;
        public const int MasterKeyAuthFailTimeout = 1512;
        public const int MasterKeyAuthFailUvNotPresent = 1513;
        public const int MasterKeyAuthFailOther = 1599;

        /// <summary>
        /// Master key logon results sit at 1520 and 1521, inside the master key block but after its
        /// failure codes 1510 to 1513.
        /// </summary>
        public const int MasterKeyLogonSuccess = 1520;
        public const int MasterKeyLogonFailure = 1521;

        public const int ManualEntryAccountNotFound = 1600;
        public const int ManualEntryCredentialNotRegistered = 1601;

        public const int SessionLogon = 2100;
        public const int SessionLogoff = 2101;
        public const int SessionLock = 2102;
        public const int SessionUnlock = 2103;

        public const int AutoLockByDeviceRemoval = 2200;

        public const int ServiceStarted = 2900;
        public const int ServiceStopped = 2901;

        public const int LicenseFileUpdated = 2910;
        public const int LicenseFileInvalidRestored = 2911;
        public const int LicenseFileInvalidNotRestored = 2912;

        /// <summary>
        /// Each administrative block puts success at its base and failure one above; the recovery
        /// code, master key and credential blocks instead use 00 to 02 for three separate actions.
        /// </summary>
        public const int ConfigExportSucceeded = 3100;
        public const int ConfigExportFailed = 3101;

        public const int ConfigImportSucceeded = 3200;
        public const int ConfigImportFailed = 3201;

        public const int RecoveryCodeIssued = 3300;
        public const int RecoveryCodeReissued = 3301;
        public const int RecoveryCodeRevoked = 3302;

        public const int SupportBundleSucceeded = 3400;
        public const int SupportBundleFailed = 3401;

        public const int MasterKeyRegistered = 3500;
        public const int MasterKeyRemoved = 3501;
        public const int MasterKeyRenamed = 3502;

        public const int CredentialRegistered = 3600;
        public const int CredentialRemoved = 3601;
        public const int CredentialRenamed = 3602;

        public const int LicenseImportSucceeded = 3700;
        public const int LicenseImportFailed = 3701;
    }
}
