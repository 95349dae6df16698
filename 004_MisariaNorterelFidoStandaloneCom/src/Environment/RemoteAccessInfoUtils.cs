/*
 * Reports whether the process runs in a Remote Desktop session, and reads the session's user,
 * domain and client computer name through Windows Terminal Services calls. IsRemoteAccess gates
 * RemoteClientName and RemoteUserName, which return null outside RDP, while
 * GetCurrentSessionUserName queries in any session. Each WTS query targets the current session on
 * the local server, frees the buffer Windows returns with WTSFreeMemory, and returns null when the
 * call fails.
 */
using System;
using System.Runtime.InteropServices;

namespace Misaria.Norterel.FidoStandalone.Common.Environment
{
    /// <summary>
    /// Accesses information about remote desktop (RDP) sessions.
    /// Determines whether the current connection is via RDP using SM_REMOTESESSION,
    /// and queries the remote machine name and username from WTS APIs.
    /// </summary>
    public static class RemoteAccessInfoUtils
    {
        /// <summary>
        /// Indicates whether the current session is connected via Remote Desktop (RDP).
        /// True when the SM_REMOTESESSION system metric is non-zero.
        /// </summary>
        public static bool IsRemoteAccess
        {
            get { return GetSystemMetrics(SM_REMOTESESSION) != 0; }
        }

        /// <summary>
        /// Remote client computer name.
        /// Returns null in non-RDP sessions or if the query fails.
        /// </summary>
        public static string RemoteClientName
        {
            get
            {
                if (!IsRemoteAccess)
                {
                    return null;
                }

                // The name is taken from the ClientName field of the WTSCLIENT structure, not from
                // the WTSClientName information class.
                return QueryClientName();
            }
        }

        /// <summary>
        /// User name specified for the RDP connection.
        /// Returns null in non-RDP sessions or if the query fails.
        /// </summary>
        public static string RemoteUserName
        {
            get
            {
                if (!IsRemoteAccess)
                {
                    return null;
                }

                return QueryUserName();
            }
        }

        /// <summary>
        /// Obtains the username ("domain\user" or UPN) of the current session user via WTSQuerySessionInformationW.
        /// </summary>
        /// <returns>Username (with domain part if available); null on failure.</returns>
        public static string GetCurrentSessionUserName()
        {
            string user = QuerySessionString(WTS_INFO_CLASS.WTSUserName);
            if (string.IsNullOrEmpty(user))
            {
                return null;
            }
            if (user.IndexOf('\\') >= 0 || user.IndexOf('@') >= 0)
            {
                return user;
            }

            string domain = QuerySessionString(WTS_INFO_CLASS.WTSDomainName);
            if (!string.IsNullOrEmpty(domain))
            {
                return domain + "\\" + user;
            }
            // With no domain available, the bare user name is returned.
            return user;
        }

        /// <summary>
        /// A zero handle makes the WTS calls address the local server.
        /// </summary>
        private static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int GetSystemMetrics(int nIndex);

        /// <summary>
        /// The Unicode entry point; QuerySessionString reads its buffer with PtrToStringUni.
        /// </summary>
        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WTSQuerySessionInformationW(
            IntPtr hServer,
            uint sessionId,
            WTS_INFO_CLASS wtsInfoClass,
            out IntPtr ppBuffer,
            out uint iBytesReturned);

        /// <summary>
        /// Declared without CharSet, so the default ANSI marshalling applies: QueryUserName reads
        /// its buffer with PtrToStringAnsi, and QueryClientName marshals WTSCLIENT with ANSI
        /// ByValTStr fields.
        /// </summary>
        [DllImport("wtsapi32.dll")]
        private static extern bool WTSQuerySessionInformation(
            IntPtr hServer,
            uint sessionId,
            WTS_INFO_CLASS wtsInfoClass,
            out IntPtr ppBuffer,
            out uint iBytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        private const int SM_REMOTESESSION = 0x1000; // 4096

        /// <summary>
        /// Members take implicit values 0, 1, 2… in declaration order, which must match the native
        /// numbering; for example WTSUserName is 5 and WTSClientInfo is 23. Inserting or reordering
        /// members would shift later values and query the wrong class.
        /// </summary>
        private enum WTS_INFO_CLASS
        {
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            WTSClientProtocolType,
            WTSIdleTime,
            WTSLogonTime,
            WTSIncomingBytes,
            WTSOutgoingBytes,
            WTSIncomingFrames,
            WTSOutgoingFrames,
            WTSClientInfo,
            WTSSessionInfo,
            WTSConfigInfo,
            WTSValidationInfo,
            WTSSessionAddressV4,
            WTSIsRemoteSession
        }

        /// <summary>
        /// PtrToStructure copies fields by offset, so the field order and fixed sizes must match
        /// the native layout exactly. Each fixed string is one longer than its length constant to
        /// hold the terminator, so ClientName holds up to 20 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WTSCLIENT
        {
            private const int CLIENTNAME_LENGTH = 20;
            private const int DOMAIN_LENGTH = 17;
            private const int USERNAME_LENGTH = 20;
            private const int MAX_PATH = 260;
            private const int CLIENTADDRESS_LENGTH = 30;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CLIENTNAME_LENGTH + 1)]
            public string ClientName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DOMAIN_LENGTH + 1)]
            public string Domain;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = USERNAME_LENGTH + 1)]
            public string UserName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH + 1)]
            public string WorkDirectory;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH + 1)]
            public string InitialProgram;

            public byte EncryptionLevel;

            public uint ClientAddressFamily;

            /// <summary>
            /// The client address is held as 31 16-bit words, matching the native field.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = CLIENTADDRESS_LENGTH + 1)]
            public ushort[] ClientAddress;

            public ushort HRes;
            public ushort VRes;
            public ushort ColorDepth;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH + 1)]
            public string ClientDirectory;

            public uint ClientBuildNumber;
            public uint ClientHardwareId;
            public ushort ClientProductId;
            public ushort OutBufCountHost;
            public ushort OutBufCountClient;
            public ushort OutBufLength;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH + 1)]
            public string DeviceId;
        }

        private static string QuerySessionString(WTS_INFO_CLASS infoClass)
        {
            IntPtr ptr;
            uint bytesReturned;
            // unchecked((uint)-1) is 0xFFFFFFFF, which WTS calls take to mean the current session.
            if (!WTSQuerySessionInformationW(WTS_CURRENT_SERVER_HANDLE, unchecked((uint)-1), infoClass,
                                             out ptr, out bytesReturned))
            {
                return null;
            }
            try
            {
                string s = Marshal.PtrToStringUni(ptr);
                // An empty string is turned into null, so callers test only for null.
                return string.IsNullOrEmpty(s) ? null : s;
            }
            finally
            {
                // Runs even if reading the string throws, so the buffer Windows allocated is
                // always released.
                WTSFreeMemory(ptr);
            }
        }

        private static string QueryClientName()
        {
            IntPtr ppBuffer;
            uint pBytesReturned;
            if (WTSQuerySessionInformation(WTS_CURRENT_SERVER_HANDLE, unchecked((uint)-1), WTS_INFO_CLASS.WTSClientInfo,
                                           out ppBuffer, out pBytesReturned))
            {
                try
                {
                    var wtsClient = (WTSCLIENT)Marshal.PtrToStructure(ppBuffer, typeof(WTSCLIENT));
                    // PtrToStructure has already copied the string into managed memory, so the
                    // returned value does not depend on the buffer freed below.
                    return wtsClient.ClientName;
                }
                finally
                {
                    WTSFreeMemory(ppBuffer);
                }
            }
            return null;
        }

        private static string QueryUserName()
        {
            IntPtr ppBuffer;
            uint pBytesReturned;
            if (WTSQuerySessionInformation(WTS_CURRENT_SERVER_HANDLE, unchecked((uint)-1), WTS_INFO_CLASS.WTSUserName,
                                           out ppBuffer, out pBytesReturned))
            {
                try
                {
                    return Marshal.PtrToStringAnsi(ppBuffer);
                }
                finally
                {
                    WTSFreeMemory(ppBuffer);
                }
            }
            return null;
        }
    }
}
