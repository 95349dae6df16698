/*
 * Reports the local computer's domain membership. Each property calls NetGetJoinInformation afresh
 * and treats only a domain join as joined. ComputerDomainName also asks System.DirectoryServices
 * for the DNS name. A failing NetGetJoinInformation throws ActiveDirectoryConnectionException out
 * of every property.
 */
using System;
using System.Runtime.InteropServices;
using System.DirectoryServices.ActiveDirectory;

namespace Misaria.Norterel.Standalone.Common.ActiveDirectory
{
    /// <summary>
    /// このコンピューターのドメイン参加情報
    /// </summary>
    public static class ActiveDirectoryUtils
    {
        #region dllimports
        private const int NERR_Success = 0;
        private const int NetSetupDomainName = 3;

        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetGetJoinInformation(string server, out IntPtr nameBuffer, out int bufferType);

        [DllImport("Netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);
        #endregion

        /// <summary>
        /// 参加しているドメインの NetBIOS 名。ドメイン非参加時は null。
        /// </summary>
        private static string GetJoinedDomainNetBiosName()
        {
            IntPtr nameBuffer;
            int bufferType;
            // A null server name queries the local computer.
            int result = NetGetJoinInformation(null, out nameBuffer, out bufferType);
            if (result != NERR_Success)
            {
                throw new ActiveDirectoryConnectionException("NetGetJoinInformation failed.", result);
            }
            try
            {
                // Any buffer type other than the domain-joined one, such as a workgroup, maps to
                // null.
                return bufferType == NetSetupDomainName ? Marshal.PtrToStringUni(nameBuffer) : null;
            }
            finally
            {
                // The buffer is allocated by the API and must be released with NetApiBufferFree
                // even when the name is not used.
                NetApiBufferFree(nameBuffer);
            }
        }

        /// <summary>
        /// ドメインに参加しているか
        /// </summary>
        public static bool IsDomainJoinedComputer
        {
            get { return GetJoinedDomainNetBiosName() != null; }
        }

        /// <summary>
        /// 参加しているドメインの NetBIOS 名（非参加時は null）
        /// </summary>
        public static string ComputerDomainNetBiosName
        {
            get { return GetJoinedDomainNetBiosName(); }
        }

        /// <summary>
        /// 参加しているドメインの DNS 名（非参加時は空文字）
        /// </summary>
        public static string ComputerDomainName
        {
            get
            {
                // The join check runs first, so a non-joined computer gets an empty string instead
                // of reaching the directory lookup.
                if (!IsDomainJoinedComputer)
                {
                    return "";
                }
                // Exceptions from Domain.GetComputerDomain, which contacts the domain, are not
                // caught here.
                using (var domain = Domain.GetComputerDomain())
                {
                    return domain.Name;
                }
            }
        }
    }
}
