// Stands in for Vanara.PInvoke.Security's AdvApi32 credential-protection calls (advapi32.dll),
// with only the members 006 KerberosHelper calls.
using System.Runtime.InteropServices;
using System.Text;

namespace Vanara.PInvoke
{
    /// <summary>Functions of advapi32.dll.</summary>
    public static partial class AdvApi32
    {
        /// <summary>How a credential text is protected (wincred.h CRED_PROTECTION_TYPE).</summary>
        public enum CRED_PROTECTION_TYPE
        {
            /// <summary>Not protected.</summary>
            CredUnprotected,
            /// <summary>Protected for the current user.</summary>
            CredUserProtection,
            /// <summary>Protected for trusted callers.</summary>
            CredTrustedProtection,
            /// <summary>Protected for the system.</summary>
            CredForSystemProtection,
        }

        /// <summary>Tells whether the text was protected by CredProtect.</summary>
        [DllImport("advapi32.dll", EntryPoint = "CredIsProtectedW", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CredIsProtected(string pszProtectedCredentials, out CRED_PROTECTION_TYPE pProtectionType);

        /// <summary>Protects a credential text; with a null output buffer it only reports the size needed.</summary>
        [DllImport("advapi32.dll", EntryPoint = "CredProtectW", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CredProtect([MarshalAs(UnmanagedType.Bool)] bool fAsSelf, StringBuilder pszCredentials, uint cchCredentials,
            StringBuilder pszProtectedCredentials, ref uint pcchMaxChars, out CRED_PROTECTION_TYPE ProtectionType);
    }
}
