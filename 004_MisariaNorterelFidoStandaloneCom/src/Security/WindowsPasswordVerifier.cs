using System;
using System.Runtime.InteropServices;

namespace Misaria.Norterel.FidoStandalone.Common.Security
{
    /// <summary>
    /// Windows password verification (LogonUserW).
    /// Since we have already succeeded in FIDO2 assertion verification in the Windows credential provider, this is only used to obtain a token for Windows.
    /// Based on this, we will not treat "failed password check only" strongly as an authentication failure in the credential provider.
    /// NTSTATUS can be obtained by mapping from win32 error (compatible).
    /// </summary>
    public static class WindowsPasswordVerifier
    {
        /// <summary>
        /// Interactive logon type, so the account must hold the interactive logon right on this
        /// machine; otherwise LogonUserW fails with ERROR_LOGON_TYPE_NOT_GRANTED.
        /// </summary>
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        // Win32 error code (ntstatus.h correspondence of winerror.h)
        private const int ERROR_ACCOUNT_RESTRICTION  = 1327; // STATUS_ACCOUNT_RESTRICTION
        private const int ERROR_INVALID_LOGON_HOURS  = 1328; // STATUS_INVALID_LOGON_HOURS
        private const int ERROR_INVALID_WORKSTATION  = 1329; // STATUS_INVALID_WORKSTATION
        private const int ERROR_PASSWORD_EXPIRED     = 1330; // STATUS_PASSWORD_EXPIRED
        private const int ERROR_ACCOUNT_DISABLED     = 1331; // STATUS_ACCOUNT_DISABLED
        private const int ERROR_NO_SUCH_USER         = 1317; // STATUS_NO_SUCH_USER
        private const int ERROR_LOGON_FAILURE        = 1326; // STATUS_LOGON_FAILURE
        private const int ERROR_LOGON_TYPE_NOT_GRANTED = 1385; // STATUS_LOGON_TYPE_NOT_GRANTED
        private const int ERROR_ACCOUNT_LOCKED_OUT   = 1909; // STATUS_ACCOUNT_LOCKED_OUT
        private const int ERROR_PASSWORD_MUST_CHANGE = 1907; // STATUS_PASSWORD_MUST_CHANGE
        private const int ERROR_ACCOUNT_EXPIRED      = 1793; // STATUS_ACCOUNT_EXPIRED

        // NTSTATUS
        private const uint STATUS_NO_SUCH_USER        = 0xC0000064;
        private const uint STATUS_WRONG_PASSWORD      = 0xC000006A;
        private const uint STATUS_LOGON_FAILURE       = 0xC000006D;
        private const uint STATUS_ACCOUNT_RESTRICTION = 0xC000006E;
        private const uint STATUS_INVALID_LOGON_HOURS = 0xC000006F;
        private const uint STATUS_INVALID_WORKSTATION = 0xC0000070;
        private const uint STATUS_PASSWORD_EXPIRED    = 0xC0000071;
        private const uint STATUS_ACCOUNT_DISABLED    = 0xC0000072;
        private const uint STATUS_ACCOUNT_EXPIRED     = 0xC0000193;
        private const uint STATUS_PASSWORD_MUST_CHANGE = 0xC0000224;
        private const uint STATUS_ACCOUNT_LOCKED_OUT  = 0xC0000234;
        private const uint STATUS_LOGON_TYPE_NOT_GRANTED = 0xC000015B;

        /// <summary>
        /// SetLastError = true is what lets Marshal.GetLastWin32Error in Verify read the error
        /// LogonUserW set.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUserW(
            string lpszUsername,
            string lpszDomain,
            string lpszPassword,
            int dwLogonType,
            int dwLogonProvider,
            out IntPtr phToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Verification result (the caller can branch by Success / MappedNtStatus).
        /// </summary>
        public struct VerifyResult
        {
            /// <summary>
            /// Defaults to false. On success, Win32Error and MappedNtStatus stay 0.
            /// </summary>
            public bool Success;
            /// <summary> win32 error used when failing (when success, 0) </summary>
            public int Win32Error;
            /// <summary> NTSTATUS estimated from win32 error (for debug display) </summary>
            public uint MappedNtStatus;
        }

        /// <summary>
        /// Verify "DOMAIN\user" format account + Windows password.
        /// </summary>
        /// <param name="qualifiedAccountName">Example: ".\user", "DOMAIN\user"</param>
        /// <param name="password">The password entered by the user</param>
        public static VerifyResult Verify(string qualifiedAccountName, string password)
        {
            // A null or empty account never reaches LogonUserW and is reported as no such user.
            if (string.IsNullOrEmpty(qualifiedAccountName))
            {
                return new VerifyResult
                {
                    Success = false,
                    Win32Error = ERROR_NO_SUCH_USER,
                    MappedNtStatus = STATUS_NO_SUCH_USER
                };
            }

            SplitAccountName(qualifiedAccountName, out string userName, out string domainName);

            // Starts at zero so the finally block closes only a handle that LogonUserW actually
            // returned.
            IntPtr tokenHandle = IntPtr.Zero;
            try
            {
                // A null password is sent as an empty string, so it still goes through a real
                // logon check.
                bool ok = LogonUserW(userName, domainName, password ?? string.Empty, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out tokenHandle);
                if (ok)
                {
                    // The token is only proof that the credentials were accepted. It is never
                    // handed out and is closed in the finally block.
                    return new VerifyResult { Success = true };
                }

                // Read right after the failed call, before any other interop call can replace the
                // last error.
                int err = Marshal.GetLastWin32Error();
                return new VerifyResult
                {
                    Success = false,
                    Win32Error = err,
                    MappedNtStatus = MapWin32ErrorToNtStatus(err)
                };
            }
            finally
            {
                if (tokenHandle != IntPtr.Zero)
                {
                    CloseHandle(tokenHandle);
                }
            }
        }

        /// <summary>
        /// Split "DOMAIN\user" into userName / domainName.
        /// When LogonUserW, lpszDomain=domain name, lpszUsername=user name.
        /// </summary>
        private static void SplitAccountName(string qualified, out string userName, out string domainName)
        {
            int pos = qualified.IndexOf('\\');
            if (pos > 0 && pos < qualified.Length - 1)
            {
                domainName = qualified.Substring(0, pos);
                userName = qualified.Substring(pos + 1);
            }
            else
            {
                userName = qualified;
                domainName = null;
            }
        }

        /// <summary>
        /// win32 error → NTSTATUS Estimated mapping.
        /// Unknown errors are mapped into the NTSTATUS error range using their low 16 bits.
        /// </summary>
        private static uint MapWin32ErrorToNtStatus(int win32Error)
        {
            switch (win32Error)
            {
                case ERROR_LOGON_FAILURE:           return STATUS_LOGON_FAILURE;
                case ERROR_ACCOUNT_RESTRICTION:     return STATUS_ACCOUNT_RESTRICTION;
                case ERROR_INVALID_LOGON_HOURS:     return STATUS_INVALID_LOGON_HOURS;
                case ERROR_INVALID_WORKSTATION:     return STATUS_INVALID_WORKSTATION;
                case ERROR_PASSWORD_EXPIRED:        return STATUS_PASSWORD_EXPIRED;
                case ERROR_ACCOUNT_DISABLED:        return STATUS_ACCOUNT_DISABLED;
                case ERROR_ACCOUNT_EXPIRED:         return STATUS_ACCOUNT_EXPIRED;
                case ERROR_PASSWORD_MUST_CHANGE:    return STATUS_PASSWORD_MUST_CHANGE;
                case ERROR_ACCOUNT_LOCKED_OUT:      return STATUS_ACCOUNT_LOCKED_OUT;
                case ERROR_LOGON_TYPE_NOT_GRANTED:  return STATUS_LOGON_TYPE_NOT_GRANTED;
                case ERROR_NO_SUCH_USER:            return STATUS_NO_SUCH_USER;
                // Unlisted errors keep only their low 16 bits under the 0xC0000000 severity
                // prefix. For example, 87 (0x57) becomes 0xC0000057. Values above 0xFFFF lose
                // their high bits.
                default:                            return 0xC0000000u | (uint)(win32Error & 0xFFFF);
            }
        }
    }
}
