/*
 * Reads Conf/ProductInfo.xml next to the entry assembly lazily and exposes the product ID, the
 * braced uninstall key name built from it, and a version string with fallbacks. InternalSetting
 * deserializes the file on first access under a lock and caches the result. Any open or parse
 * failure leaves the cache null, so callers get null and a later access tries the file again.
 * ProductVersion tries the file's Version attribute first, then the entry or this assembly's
 * version, then 0.0.0.0.
 */
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace Misaria.Norterel.FidoStandalone.Common.Define
{
    /// <summary>
    /// 製品情報設定（Conf/ProductInfo.xml）の読み込み定義。
    ///
    /// Conf/ProductInfo.xml は読み込みのみ行い、書込みはしない。
    /// 製品IDからアンインストール情報のレジストリキー名を作るために参照する。
    /// </summary>
    [XmlRoot("ProductInfoDefine")]
    public class ProductInfoDefine
    {
        private const string SettingFileName = "ProductInfo.xml";
        private static readonly object _lockObj = new object();

        /// <summary>バージョン文字列を取得できなかったときの既定値</summary>
        public const string UnknownVersion = "0.0.0.0";

        /// <summary>製品情報ファイルのパス（Conf/ProductInfo.xml）</summary>
        public static string InternalSettingPath =>
            Path.Combine(
                Path.GetDirectoryName(
                        Assembly.GetEntryAssembly()?.Location
                            ?? Assembly.GetExecutingAssembly().Location)
                    ?? string.Empty,
                "Conf",
                SettingFileName);

        private static ProductInfoDefine _internalSetting;
        /// <summary>製品情報ファイルの逆シリアライズ結果（初回参照時に読込む）</summary>
        public static ProductInfoDefine InternalSetting
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once loaded, and the inner
                // test keeps a thread that waited on the lock from reading the file again.
                if (_internalSetting is null)
                {
                    lock (_lockObj)
                    {
                        if (_internalSetting is null)
                        {
                            try
                            {
                                // FileShare.ReadWrite lets the file be opened while another
                                // process holds it open for writing.
                                using (var fs = new FileStream(
                                    InternalSettingPath,
                                    FileMode.Open,
                                    FileAccess.Read,
                                    FileShare.ReadWrite))
                                {
                                    var serializer
                                        = new XmlSerializer(typeof(ProductInfoDefine));
                                    _internalSetting
                                        = (ProductInfoDefine)serializer.Deserialize(fs);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                // Null when the file is missing or fails to deserialize; SetUninstallProtected and
                // ProductVersion both reach it through null-conditional access.
                return _internalSetting;
            }
        }

        /// <summary>製品情報（Product 要素）</summary>
        [XmlElement("Product")]
        public ProductDetailDefine ProductDetail { get; set; }

        /// <summary>製品識別コード（ProductId 属性）</summary>
        [XmlIgnore]
        public string ProductId => ProductDetail?.ProductId;

        /// <summary>アンインストール情報のレジストリキー名（{製品ID}）</summary>
        [XmlIgnore]
        public string ProductRegistryKey => "{" + ProductId?.ToUpper() + "}";

        /// <summary>
        /// 製品バージョン。
        /// 優先順: ①製品情報ファイルのVersion属性 → ②実行アセンブリのバージョン → ③0.0.0.0
        /// </summary>
        public static string ProductVersion
        {
            get
            {
                var fromFile = InternalSetting?.ProductDetail?.Version;
                // A whitespace-only Version counts as absent, and a present one is returned
                // trimmed.
                if (!string.IsNullOrWhiteSpace(fromFile))
                {
                    return fromFile.Trim();
                }
                try
                {
                    // GetEntryAssembly can be null when the process is hosted by unmanaged code,
                    // so this class's own assembly is the fallback.
                    var asm = Assembly.GetEntryAssembly() ?? typeof(ProductInfoDefine).Assembly;
                    return asm.GetName().Version?.ToString() ?? UnknownVersion;
                }
                catch
                {
                    return UnknownVersion;
                }
            }
        }

        /// <summary>
        /// 製品情報（Product 要素）
        /// </summary>
        public class ProductDetailDefine
        {
            /// <summary>製品識別コード</summary>
            [XmlAttribute("Id")]
            public string ProductId { get; set; }

            /// <summary>製品バージョン</summary>
            [XmlAttribute("Version")]
            public string Version { get; set; }
        }
    }
}
