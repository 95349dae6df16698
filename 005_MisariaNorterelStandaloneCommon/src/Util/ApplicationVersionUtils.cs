/*
 * Looks up the product version of the executable at ExeFilePathResolver.AdministratorToolPath and
 * caches it for later calls, and reports the operating system's bitness as "x64" or "x86".
 */
using System;
using System.Diagnostics;
using System.Management;
using Misaria.Norterel.Standalone.Common.Environment;

namespace Misaria.Norterel.Standalone.Common.Util
{
    public class ApplicationVersionUtils
    {
        static string currentProductVersion;

        public static string GetCurrentVersion()
        {
            // The file metadata is read only while the cache is null, so a null ProductVersion is
            // never cached and is looked up again on the next call.
            if (currentProductVersion == null)
            {
                var executableFileName = ExeFilePathResolver.AdministratorToolPath;
                var fileVersionInfo = FileVersionInfo.GetVersionInfo(executableFileName);
                currentProductVersion = fileVersionInfo.ProductVersion;
            }
            return currentProductVersion;
        }

        static string GetOsArchitecture()
        {
            // Checks the operating system, not the process, so a 32-bit process on 64-bit Windows
            // still gets "x64".
            if (System.Environment.Is64BitOperatingSystem)
            {
                return "x64";
            }
            else
            {
                return "x86";
            }
        }
    }
}
