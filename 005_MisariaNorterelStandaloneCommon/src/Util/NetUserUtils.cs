/*
 * Declares P/Invoke signatures for Windows Netapi32 user enumeration and lookup, buffer release
 * and SID-to-string conversion, along with the status codes, filter flags and native structs they
 * use. MarshalUnmananagedArray2Struct copies a native array of structs into a managed array;
 * callers free the native buffers with NetApiBufferFree afterwards.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Misaria.Norterel.Standalone.Common.Util
{
    internal static class NetUserUtils
    {
        [DllImport("Netapi32.dll")]
        public static extern int NetUserEnum(
            [MarshalAs(UnmanagedType.LPWStr)] string serverName,
            int level,
            int filter,
            out IntPtr bufPtr,
            int prefMaxLen,
            out int entriesRead,
            out int totalEntries,
            out int resumeHandle);

        [DllImport("Netapi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern int NetUserGetInfo(
            [MarshalAs(UnmanagedType.LPWStr)] string serverName,
            [MarshalAs(UnmanagedType.LPWStr)] string userName,
            int level,
            out IntPtr bufPtr);

        [DllImport("Netapi32.dll", SetLastError = true)]
        public static extern int NetApiBufferFree(IntPtr bufPtr);

        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool ConvertSidToStringSid(IntPtr pSid, out string strSid);

        /// <summary>
        /// The value -1 lets NetUserEnum allocate a buffer large enough for all entries.
        /// </summary>
        public const int MAX_PREFERRED_LENGTH = -1;

        public const int NERR_Success = 0;
        public const int NERR_BASE = 2100;
        public const int NERR_InvalidComputer = 2351;
        public const int ERROR_ACCESS_DENIED = 5;
        public const int ERROR_MORE_DATA = 234;

        public const int FILTER_TEMP_DUPLICATE_ACCOUNT = 0x0001;
        public const int FILTER_NORMAL_ACCOUNT = 0x0002;
        public const int FILTER_INTERDOMAIN_TRUST_ACCOUNT = 0x0008;
        public const int FILTER_WORKSTATION_TRUST_ACCOUNT = 0x0010;
        public const int FILTER_SERVER_TRUST_ACCOUNT = 0x0020;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct USER_INFO_0
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public String usri0_name;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct USER_INFO_24
        {
            public bool usri24_internet_identity;
            public int usri24_flags;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string usri24_internet_provider_name;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string usri24_internet_principal_name;
            /// <summary>
            /// Points into the buffer returned by NetUserGetInfo, so it must be converted to a
            /// string before that buffer is freed.
            /// </summary>
            public IntPtr usri24_user_sid;
        }

        public static void MarshalUnmananagedArray2Struct<T>(
            System.IntPtr unmanagedArray, int length, out T[] mangagedArray)
        {
            // Elements are taken as contiguous at Marshal.SizeOf spacing: USER_INFO_0 holds one
            // pointer, so in a 64-bit process element i sits at base + i * 8.
            var size = Marshal.SizeOf(typeof(T));
            mangagedArray = new T[length];

            for (int i = 0; i < length; i++)
            {
                System.IntPtr ins =
                    new System.IntPtr(unmanagedArray.ToInt64() + (i * size));
                // Strings are copied into managed objects here, so the result stays valid after
                // the native buffer is freed.
                mangagedArray[i] = (T)Marshal.PtrToStructure(ins, typeof(T));
            }
        }
    }
}
