/*
 * Prepares credential data for a logon serialization. ProtectIfNecessaryAndCopyPassword runs
 * CredProtect on a password unless the scenario is CredUI or the password is already protected.
 * The two pack methods flatten a struct and the strings it points to into one CoTaskMem block. In
 * that block each string pointer is replaced by its byte offset from the start, so the block
 * carries no absolute addresses. RetrieveNegotiateAuthPackage asks LSA for the Negotiate package
 * id, and every method reports through an int status where 0 means success.
 */
using CredProvider.NET.Interop2;
using log4net;
using Misaria.NorteRel.CredentialProvider.Common;
using System;
using System.Runtime.InteropServices;
using System.Text;
using Vanara.PInvoke;

namespace Misaria.NorteRel.Common.Kerberos
{
    /// <summary>
    /// KerberosHelper.
    /// </summary>
    public static class KerberosHelper
    {
        #region 取得

        /// <summary>logger.</summary>
        private static ILog logger = null;

        /// <summary>
        /// Static constructor.
        /// </summary>
        static KerberosHelper()
        {
            logger = log4net.LogManager.GetLogger("KerberosHelper");
        }

        #endregion 取得

        /// <summary>
        /// SHLWAPI.DLLのSHStrDupW関数.
        /// </summary>
        /// <param name="pszSource">pszSource.</param>
        /// <param name="ppwsz">ppwsz.</param>
        [DllImport("shlwapi.dll", EntryPoint = "SHStrDupW")]
        public static extern int SHStrDupW([MarshalAs(UnmanagedType.LPWStr)] string pszSource, out IntPtr ppwsz);

        /// <summary>
        /// Allocates a block of task memory.
        /// </summary>
        /// <param name="size">The size.</param>
        /// <returns>The pointer to the block of memory allocated.</returns>
        [DllImport("ole32.dll")]
        private static extern IntPtr CoTaskMemAlloc(int size);

        /// <summary>
        /// Frees a block of task memory.
        /// </summary>
        /// <param name="intPtr">The pointer to the block of memory that will be deallocated.</param>
        [DllImport("ole32.dll")]
        private static extern void CoTaskMemFree(IntPtr intPtr);

        /// <summary>
        /// CredPackAuthenticationBuffer.
        /// </summary>
        /// <param name="dwFlags">dwFlags.</param>
        /// <param name="pszUserName">pszUserName.</param>
        /// <param name="pszPassword">pszPassword.</param>
        /// <param name="pPackedCredentials">pPackedCredentials.</param>
        /// <param name="pcbPackedCredentials">pcbPackedCredentials.</param>
        /// <returns>結果.</returns>
        [DllImport("credui.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        public static extern bool CredPackAuthenticationBuffer(
             int dwFlags,
             [MarshalAs(UnmanagedType.LPWStr)] string pszUserName,
             [MarshalAs(UnmanagedType.LPWStr)] string pszPassword,
             IntPtr pPackedCredentials,
             ref uint pcbPackedCredentials);

        /// <summary>
        /// Copy.
        /// </summary>
        /// <param name="Destination">Destination.</param>
        /// <param name="Source">Source.</param>
        /// <param name="Length">Length.</param>
        [DllImport("Kernel32.dll", EntryPoint = "RtlMoveMemory")]
        private static extern void CopyMemory(
            IntPtr Destination,
            IntPtr Source,
            [MarshalAs(UnmanagedType.U4)]int Length);

        /// <summary>
        /// ProtectIfNecessaryAndCopyPassword.
        /// </summary>
        /// <param name="password">password.</param>
        /// <param name="cpus">cpus.</param>
        /// <param name="protectedPassword">protectedPassword.</param>
        /// <returns>0:Success.</returns>
        public static int ProtectIfNecessaryAndCopyPassword(
            string password,
            _CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus,
            [MarshalAs(UnmanagedType.LPWStr)]
            out string protectedPassword)
        {
            // The out value must be set on every path; a null or empty password yields an empty
            // result and S_OK without calling CredProtect.
            protectedPassword = "";
            if (string.IsNullOrEmpty(password))
            {
                protectedPassword = "";
                return Constants.HRESULT.S_OK;
            }

            bool alreadyProtected = false;
            // Returned when an exception is caught; its value 1 matches S_FALSE, so callers can
            // tell it from success only by comparing exactly with S_OK.
            const int E_DEFAULT = 1;
            int hr = E_DEFAULT;

            try
            {
                AdvApi32.CRED_PROTECTION_TYPE protectionType = AdvApi32.CRED_PROTECTION_TYPE.CredTrustedProtection;
                // Counts as protected only when CredIsProtected succeeds and reports a type other
                // than CredUnprotected; the initial value of protectionType is overwritten by the
                // out argument.
                if (AdvApi32.CredIsProtected(password, out protectionType) && protectionType != AdvApi32.CRED_PROTECTION_TYPE.CredUnprotected)
                {
                    alreadyProtected = true;
                }

                // In CredUI, and for input that is already protected, the password is handed back
                // unchanged.
                if (_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI == cpus || alreadyProtected)
                {
                    protectedPassword = password;
                    hr = Constants.HRESULT.S_OK;
                }
                else
                {
                    StringBuilder pwd = new StringBuilder(password);
                    // The count includes the terminating null: "abc" gives 4.
                    uint cch = (uint)(pwd.Length + 1);
                    uint cchMax = 0;

                    // 保護後のパスワードサイズを取得する.
                    AdvApi32.CredProtect(false, pwd, cch, null, ref cchMax, out protectionType);

                    // パスワード保護する.
                    StringBuilder protectPwd = new StringBuilder((int)cchMax);
                    // The first CredProtect call, with no output buffer, only fills cchMax with
                    // the needed size; this second call protects into a builder of that capacity.
                    bool result = AdvApi32.CredProtect(false, pwd, cch, protectPwd, ref cchMax, out protectionType);

                    // 結果.
                    protectedPassword = protectPwd.ToString();
                    // On failure protectedPassword is still taken from the builder, and the raw
                    // Win32 error code, not an HRESULT, becomes the result.
                    if (false == result)
                    {
                        hr = Marshal.GetLastWin32Error();
                    }
                    else
                    {
                        // S_OK.
                        hr = Constants.HRESULT.S_OK;
                    }
                }
            }
            catch
            {
                // protectedPassword keeps whatever was assigned before the exception.
                hr = E_DEFAULT;
            }

            return hr;
        }

        /// <summary>
        /// KerbInteractiveUnlockLogonPack.
        /// </summary>
        /// <param name="kiul">kiul.</param>
        /// <param name="prgb">prgb.</param>
        /// <param name="pcb">pcb.</param>
        /// <returns>0:Success.</returns>
        public unsafe static int KerbInteractiveUnlockLogonPack(
            ref KERB_INTERACTIVE_UNLOCK_LOGON kiul,
            out IntPtr prgb,
            out uint pcb)
        {
            // The outputs are cleared first and set only after every copy succeeds, so a caught
            // exception leaves them zero.
            int hr = Constants.HRESULT.E_FAIL;
            prgb = IntPtr.Zero;
            pcb = 0;

            try
            {
                KERB_INTERACTIVE_LOGON kil = kiul.Logon;

                // Size is the marshaled struct plus the byte length of each string, with no
                // terminators: domain "DOM" (6), user "bob" (6) and password "pw" (4) give SizeOf
                // plus 16.
                uint cb = (uint)(Marshal.SizeOf(kiul) + kil.LogonDomainName.Length + kil.UserName.Length + kil.Password.Length);
                // The caller takes ownership of this block and must free it with CoTaskMemFree or
                // pass it to code that does.
                IntPtr rgb = Marshal.AllocCoTaskMem((int)cb);

                // A typed view over the same memory lets the string fields be rewritten after
                // StructureToPtr has copied the struct in.
                KERB_INTERACTIVE_UNLOCK_LOGON* packed = (KERB_INTERACTIVE_UNLOCK_LOGON*)rgb;
                // This copy still holds the source strings' unmanaged addresses, which are
                // replaced below; the source buffers stay owned by the caller, since only their
                // bytes are copied.
                Marshal.StructureToPtr(kiul, rgb, false);

                int offset = Marshal.SizeOf(kiul);
                KerberosHelper.CopyMemory(IntPtr.Add(rgb, offset), kil.LogonDomainName.buffer, kil.LogonDomainName.Length);
                // The pointer becomes an offset from the block start, here equal to the struct
                // size; Length and MaximumLength keep their copied values.
                packed->Logon.LogonDomainName.buffer = new IntPtr(offset);
                offset += kil.LogonDomainName.Length;

                KerberosHelper.CopyMemory(IntPtr.Add(rgb, offset), kil.UserName.buffer, kil.UserName.Length);
                packed->Logon.UserName.buffer = new IntPtr(offset);
                offset += kil.UserName.Length;

                KerberosHelper.CopyMemory(IntPtr.Add(rgb, offset), kil.Password.buffer, kil.Password.Length);
                // Password is last, so the offset needs no further advance.
                packed->Logon.Password.buffer = new IntPtr(offset);

                pcb = cb;
                prgb = rgb;

                hr = Constants.HRESULT.S_OK;
            }
            catch
            {
                // Any exception becomes E_ABORT with prgb and pcb left at their cleared values.
                hr = Constants.HRESULT.E_ABORT;
            }

            return hr;
        }

        /// <summary>
        /// KerbChangePasswordPack.
        /// </summary>
        /// <param name="kcpr">kcpr.</param>
        /// <param name="prgb">prgb.</param>
        /// <param name="pcb">pcb.</param>
        /// <returns>0:Success.</returns>
        public unsafe static int KerbChangePasswordPack(
            ref KERB_CHANGEPASSWORD_REQUEST kcpr,
            out IntPtr prgb,
            out uint pcb)
        {
            int hr = Constants.HRESULT.E_FAIL;
            prgb = IntPtr.Zero;
            pcb = 0;

            try
            {
                // Uses the same layout as KerbInteractiveUnlockLogonPack but with four strings
                // after the struct, in order domain, account, old password, new password. Each
                // buffer field is turned into its offset.
                uint cb = (uint)(Marshal.SizeOf(kcpr) + kcpr.DomainName.Length + kcpr.AccountName.Length + kcpr.OldPassword.Length + kcpr.NewPassword.Length);
                IntPtr rgb = Marshal.AllocCoTaskMem((int)cb);

                KERB_CHANGEPASSWORD_REQUEST* packed = (KERB_CHANGEPASSWORD_REQUEST*)rgb;
                Marshal.StructureToPtr(kcpr, rgb, false);

                int offset = Marshal.SizeOf(kcpr);
                KerberosHelper.CopyMemory(IntPtr.Add(rgb, offset), kcpr.DomainName.buffer, kcpr.DomainName.Length);
                packed->DomainName.buffer = new IntPtr(offset);
                offset += kcpr.DomainName.Length;

                KerberosHelper.CopyMemory(IntPtr.Add(rgb, offset), kcpr.AccountName.buffer, kcpr.AccountName.Length);
                packed->AccountName.buffer = new IntPtr(offset);
                offset += kcpr.AccountName.Length;

                KerberosHelper.CopyMemory(IntPtr.Add(rgb, offset), kcpr.OldPassword.buffer, kcpr.OldPassword.Length);
                packed->OldPassword.buffer = new IntPtr(offset);
                offset += kcpr.OldPassword.Length;

                KerberosHelper.CopyMemory(IntPtr.Add(rgb, offset), kcpr.NewPassword.buffer, kcpr.NewPassword.Length);
                // The new password ends the block, at offset SizeOf plus the first three lengths.
                packed->NewPassword.buffer = new IntPtr(offset);

                pcb = cb;
                prgb = rgb;

                hr = Constants.HRESULT.S_OK;
            }
            catch
            {
                hr = Constants.HRESULT.E_ABORT;
            }

            return hr;
        }

        /// <summary>
        /// LsaLookupAuthenticationPackage.
        /// </summary>
        /// <param name="pulAuthPackage">pulAuthPackage.</param>
        /// <returns>0:Success.</returns>
        public static int RetrieveNegotiateAuthPackage(out uint pulAuthPackage)
        {
            pulAuthPackage = 0;

            const int E_DEFAULT = 1;
            int hr = E_DEFAULT;

            // Connect to LSA.
            Vanara.PInvoke.Secur32.SafeLsaConnectionHandle lsaHandle;
            // LsaConnectUntrusted returns an NTSTATUS, whose success value 0 matches S_OK, so the
            // same comparison works.
            hr = (int)Secur32.LsaConnectUntrusted(out lsaHandle);
            if (hr == Constants.HRESULT.S_OK)
            {
                int pkg;
                // The id LSA assigns to the Negotiate package is returned through pulAuthPackage;
                // it stays 0 if connect or lookup fails.
                hr = (int)Secur32.LsaLookupAuthenticationPackage(lsaHandle, "Negotiate", out pkg);
                if (hr == Constants.HRESULT.S_OK)
                {
                    pulAuthPackage = (uint)pkg;
                }
                else
                {
                    // A lookup failure returns its status directly, before the explicit Dispose
                    // below.
                    return hr;
                }

                // Closes the LSA connection after a successful lookup.
                lsaHandle.Dispose();
            }

            // If connecting failed, that status is returned as is.
            return hr;
        }
    }
}
