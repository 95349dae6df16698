/*
 * Classifies the running Windows installation as "server" or "client" by calling RtlGetVersion in
 * ntdll and reading the product type byte of the version structure. GetOsType runs the detection
 * once under a lock and caches the answer, null included, in static fields. IsAvailable is only a
 * null test on that cached answer. Normalize is separate: it checks a supplied string against the
 * same two constants, so the string can be compared with the detected type.
 */
using System;
using System.Runtime.InteropServices;
using log4net;

namespace Misaria.Norterel.FidoStandalone.Common.License
{
    public static class OsEditionProvider
    {
        public const string Server = "server";
        public const string Client = "client";

        private static readonly ILog logger = LogManager.GetLogger(typeof(OsEditionProvider));

        /// <summary>
        /// These are the standard product type values that RtlGetVersion reports; domain
        /// controllers are counted as servers below.
        /// </summary>
        private const byte VER_NT_WORKSTATION = 1;
        private const byte VER_NT_DOMAIN_CONTROLLER = 2;
        private const byte VER_NT_SERVER = 3;

        private static bool _loaded;
        private static string _osType;

        private static readonly object _lock = new object();

        [DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
        private static extern int RtlGetVersion(ref RTL_OSVERSIONINFOEXW versionInfo);

        /// <summary>
        /// Mirrors the native OSVERSIONINFOEXW layout field for field, including the fixed
        /// 128-character service pack string; changing any order or size would shift the offset
        /// from which the product type byte is read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RTL_OSVERSIONINFOEXW
        {
            public uint dwOSVersionInfoSize;
            public uint dwMajorVersion;
            public uint dwMinorVersion;
            public uint dwBuildNumber;
            public uint dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public ushort wServicePackMajor;
            public ushort wServicePackMinor;
            public ushort wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        /// <summary>
        /// A null detection result is cached like any other, so a failed detection is not retried.
        /// </summary>
        public static string GetOsType()
        {
            if (_loaded)
            {
                return _osType;
            }

            lock (_lock)
            {
                if (_loaded)
                {
                    return _osType;
                }

                _osType = DetectOsType();
                _loaded = true;
                return _osType;
            }
        }

        public static bool IsAvailable
        {
            get
            {
                return GetOsType() != null;
            }
        }

        /// <summary>
        /// Trims and lower-cases the input, then accepts only the two constants; for example, "
        /// Server " becomes "server", while "workstation" or blank input yields null.
        /// </summary>
        public static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            string normalized = value.Trim().ToLowerInvariant();
            if (normalized != Server && normalized != Client)
            {
                return null;
            }

            return normalized;
        }

        private static string DetectOsType()
        {
            try
            {
                RTL_OSVERSIONINFOEXW info = new RTL_OSVERSIONINFOEXW();
                // The API requires the size field to be set before the call, because it uses that
                // size to tell which structure version it received.
                info.dwOSVersionInfoSize = (uint)Marshal.SizeOf(typeof(RTL_OSVERSIONINFOEXW));
                int status = RtlGetVersion(ref info);
                if (status != 0)
                {
                    logger.Warn("RtlGetVersion failed. Cannot determine the OS edition.");
                    return null;
                }

                // Only 1 maps to client, and 2 or 3 map to server; any other value is logged and
                // yields null rather than a guess.
                switch (info.wProductType)
                {
                    case VER_NT_WORKSTATION:
                        logger.Info("Detected OS edition: client (workstation).");
                        return Client;
                    case VER_NT_DOMAIN_CONTROLLER:
                    case VER_NT_SERVER:
                        logger.Info("Detected OS edition: server (wProductType=" + info.wProductType + ").");
                        return Server;
                    default:
                        logger.Warn("Unknown wProductType=" + info.wProductType + ". Cannot determine the OS edition.");
                        return null;
                }
            }
            catch (Exception e)
            {
                // Any exception from the native call is logged and turned into null, which
                // GetOsType then caches.
                logger.Warn("Failed to determine the OS edition.", e);
                return null;
            }
        }
    }
}
