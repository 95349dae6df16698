// Stands in for Vanara.PInvoke.Security's Secur32 LSA calls (secur32.dll), with only the
// members 006 KerberosHelper calls.
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Vanara.PInvoke
{
    /// <summary>Functions of secur32.dll.</summary>
    public static partial class Secur32
    {
        /// <summary>Opens an untrusted connection to the LSA server; returns an NTSTATUS.</summary>
        [DllImport("secur32.dll", SetLastError = false)]
        public static extern int LsaConnectUntrusted(out SafeLsaConnectionHandle LsaHandle);

        /// <summary>Gets the id of an authentication package by its name; returns an NTSTATUS.</summary>
        public static int LsaLookupAuthenticationPackage(SafeLsaConnectionHandle LsaHandle, string PackageName, out int AuthenticationPackage)
        {
            var name = new LSA_STRING
            {
                Length = (ushort)PackageName.Length,
                MaximumLength = (ushort)(PackageName.Length + 1),
                Buffer = PackageName,
            };
            return LsaLookupAuthenticationPackage(LsaHandle, ref name, out AuthenticationPackage);
        }

        /// <summary>Closes an LSA connection; returns an NTSTATUS.</summary>
        [DllImport("secur32.dll", SetLastError = false)]
        public static extern int LsaDeregisterLogonProcess(IntPtr LsaHandle);

        [DllImport("secur32.dll", SetLastError = false)]
        private static extern int LsaLookupAuthenticationPackage(SafeLsaConnectionHandle LsaHandle, ref LSA_STRING PackageName, out int AuthenticationPackage);

        /// <summary>LSA_STRING: an ANSI counted string.</summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            [MarshalAs(UnmanagedType.LPStr)]
            public string Buffer;
        }

        /// <summary>An LSA connection handle, deregistered when released.</summary>
        public class SafeLsaConnectionHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            /// <summary>Creates an empty handle (filled by the marshaler).</summary>
            public SafeLsaConnectionHandle() : base(true)
            {
            }

            /// <inheritdoc/>
            protected override bool ReleaseHandle()
            {
                return LsaDeregisterLogonProcess(handle) == 0;
            }
        }
    }
}
