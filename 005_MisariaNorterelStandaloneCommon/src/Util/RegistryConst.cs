/*
 * Collects registry subkey paths, value names and a class ID string as constants and one computed
 * path; the paths carry no hive prefix.
 */
using Misaria.Norterel.Standalone.Common.Define;

namespace Misaria.Norterel.Standalone.Common.Util
{
    public static class RegistryConst
    {
        public const string CredentialProvidersRegistryKey =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers";

        public const string CredentialProviderFiltersRegistryKey =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Provider Filters";

        public const string CredentialProviderClassId =
                                                        "{fb13331b-42b6-4dd1-8d5e-d7fd34c13f95}";

        /// <summary>
        /// Computed once, before first use of the class, so later changes to
        /// ProductInfoDefine.InternalSetting are not picked up; if InternalSetting is null, the
        /// interpolation inserts nothing after "Uninstall\".
        /// </summary>
        public static readonly string SystemComponentRegistrySubKey =
            $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{ProductInfoDefine.InternalSetting?.ProductRegistryKey}";

        public const string StandaloneRegistrySubKey = "SOFTWARE\\IXNOREN\\NorteRel\\Standalone";

        public const string ProhibitFallbacksRegistryName = "ProhibitFallbacks";
        public const string SystemComponentRegistryName = "SystemComponent";

        public const string StandaloneSettingRegistryName = "MarkOfSymbol";

    }
}
