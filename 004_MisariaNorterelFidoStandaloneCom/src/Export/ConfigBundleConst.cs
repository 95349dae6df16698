/*
 * Declares two shared string constants: a format version of "1.0" and a file name extension.
 */
using log4net;
using Newtonsoft.Json;

namespace Misaria.Norterel.FidoStandalone.Common.Export
{
    public static class ConfigBundleConst
    {
        public const string CurrentFormatVersion = "1.0";
        public const string FileExtension = ".fidocfg.json";
    }
}
