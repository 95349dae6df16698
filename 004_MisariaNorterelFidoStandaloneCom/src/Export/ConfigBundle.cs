/*
 * Describes the root object of a settings export file: format version, export time and source
 * machine and product version, plus a payload and a separate HMAC value that is computed over that
 * payload.
 */
using System;

namespace Misaria.Norterel.FidoStandalone.Common.Export
{
    /// <summary>
    /// 設定エクスポートファイルのルート.
    /// </summary>
    public class ConfigBundle
    {
        /// <summary>
        /// New bundles start at format "1.0" unless another value is assigned.
        /// </summary>
        public string FormatVersion { get; set; } = "1.0";
        public DateTime ExportedAt { get; set; }
        public ConfigBundleSource ExportedFrom { get; set; }

        /// <summary>
        /// HMAC 検証対象の本体.
        /// </summary>
        public ConfigBundlePayload Payload { get; set; }

        /// <summary>
        /// Payload の HMAC 値.
        /// </summary>
        public ConfigBundleHmac Hmac { get; set; }
    }

    public class ConfigBundleSource
    {
        public string MachineName { get; set; }
        public string ProductVersion { get; set; }
    }
}
