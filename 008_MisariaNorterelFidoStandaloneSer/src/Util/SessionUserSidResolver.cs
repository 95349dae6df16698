/*
 * Turns a WTS session ID into the string form of the SID of the user logged on to that session.
 * TryGet asks wtsapi32 for the session's user token, and GetSidFromToken reads the TokenUser
 * information from that token. The SID is then formatted through SecurityIdentifier. The token
 * handle and the unmanaged buffer are each released in a finally block. Every failure, whether a
 * false return or an exception, ends as null rather than an error.
 */
namespace Misaria.Norterel.FidoStandalone.Service.Util
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using log4net;

    /// <summary>
    /// Resolves the logged-on user's SID by WTS session ID.
    ///
    /// If the session has no logged-on user (e.g. SessionId == 0),
    /// WTSQueryUserToken fails. Then return null.
    /// </summary>
    internal static class SessionUserSidResolver
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(SessionUserSidResolver));

        /// <summary>
        /// Resolve the logged-on user's SID (S-x-x-xx-) from the session ID. Returns null on failure.
        /// </summary>
        public static string TryGet(uint sessionId)
        {
            // Starts at IntPtr.Zero so the finally block closes only a handle that
            // WTSQueryUserToken actually returned.
            IntPtr tokenHandle = IntPtr.Zero;
            try
            {
                // A false return or a zero handle gives null without throwing; the class summary
                // names session 0, which has no logged-on user, as such a case.
                if (!WTSQueryUserToken(sessionId, out tokenHandle) || tokenHandle == IntPtr.Zero)
                {
                    return null;
                }

                return GetSidFromToken(tokenHandle);
            }
            catch (Exception ex)
            {
                // Exceptions are logged only at Debug and turned into null, so callers need only
                // check for null.
                logger.Debug(string.Format("SessionUserSidResolver.TryGet failed (SessionId={0}): {1}", sessionId, ex.Message));
                return null;
            }
            finally
            {
                // Releases the token on every path, including when GetSidFromToken returns null or
                // throws.
                if (tokenHandle != IntPtr.Zero)
                {
                    CloseHandle(tokenHandle);
                }
            }
        }

        /// <summary>Extract the SID from the token information via TokenUser</summary>
        private static string GetSidFromToken(IntPtr token)
        {
            uint returnLength = 0;
            // First call passes no buffer and length 0 only to learn the required size; its bool
            // result is ignored, and a size of 0 means nothing can be read, so null is returned.
            GetTokenInformation(token, TOKEN_INFORMATION_CLASS.TokenUser, IntPtr.Zero, 0, out returnLength);
            if (returnLength == 0)
            {
                return null;
            }

            // The buffer is freed in the finally block even when the second call fails or the SID
            // is missing.
            IntPtr buffer = Marshal.AllocHGlobal((int)returnLength);
            try
            {
                if (!GetTokenInformation(token, TOKEN_INFORMATION_CLASS.TokenUser, buffer, returnLength, out returnLength))
                {
                    return null;
                }

                TOKEN_USER tokenUser = (TOKEN_USER)Marshal.PtrToStructure(buffer, typeof(TOKEN_USER));
                if (tokenUser.User.Sid == IntPtr.Zero)
                {
                    return null;
                }

                // The conversion runs inside the try, so it completes before the finally block
                // frees the buffer the Sid pointer was read from.
                var sid = new SecurityIdentifier(tokenUser.User.Sid);
                return sid.Value;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        // P/Invoke declarations -----------------------------------------------------------------------------

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(
            IntPtr tokenHandle,
            TOKEN_INFORMATION_CLASS tokenInformationClass,
            IntPtr tokenInformation,
            uint tokenInformationLength,
            out uint returnLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        private enum TOKEN_INFORMATION_CLASS
        {
            /// <summary>
            /// 1 is the Win32 TokenUser class, which returns a TOKEN_USER structure.
            /// </summary>
            TokenUser = 1,
        }

        /// <summary>
        /// Sequential layout keeps the field order of the native structure so PtrToStructure maps
        /// it correctly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SID_AND_ATTRIBUTES
        {
            public IntPtr Sid;
            public uint Attributes;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct TOKEN_USER
        {
            public SID_AND_ATTRIBUTES User;
        }
    }
}
