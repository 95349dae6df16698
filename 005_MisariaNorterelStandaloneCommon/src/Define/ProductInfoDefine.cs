/*
 * Reads the product description from conf\ProductInfo.xml beside the administrator tool and
 * exposes it as a lazily loaded shared instance. The first access to InternalSetting deserializes
 * the file under a lock. Read failures are swallowed, leaving the instance null so that a later
 * access tries again. ProductId and ProductRegistryKey are computed from the deserialized Product
 * element and are not written back to XML.
 */
using Misaria.Norterel.Standalone.Common.Environment;
using Misaria.Norterel.Standalone.Common.Util;
using System.IO;
using System.Xml.Serialization;

namespace Misaria.Norterel.Standalone.Common.Define
{
    [XmlRoot("ProductInfoDefine")]
    public class ProductInfoDefine
    {
        private const string settingFileName = "ProductInfo.xml";

        public static string InternalSettingPath
        {
            get
            {
                // Only the directory part of the tool path is kept, so the file is expected in a
                // conf subfolder next to that executable.
                return Path.GetDirectoryName(ExeFilePathResolver.AdministratorToolPath) + @"\conf\ProductInfo.xml";
            }
        }

        private static ProductInfoDefine ReadSettingXml(string filePath)
        {
            return SimpleXmlOperator.ReadXml<ProductInfoDefine>(filePath);
        }

        private static ProductInfoDefine ReadSettingXml(Stream source)
        {
            return SimpleXmlOperator.ReadXml<ProductInfoDefine>(source);
        }

        private static ProductInfoDefine _internalSetting = null;

        private static readonly object lockObj = new object();

        public static ProductInfoDefine InternalSetting
        {
            get
            {
                // This is a double check: the test outside the lock keeps later reads cheap, and
                // the test inside the lock stops two threads from both loading the file.
                if (_internalSetting == null)
                {
                    lock (lockObj)
                    {
                        if (_internalSetting == null)
                        {
                            try
                            {
                                // Any exception here is discarded, so callers of InternalSetting
                                // must handle a null result.
                                ReadInternalInstance();
                            }
                            catch
                            {

                            }
                        }

                    }
                }
                return _internalSetting;
            }
            private set
            {
                _internalSetting = value;
            }
        }

        /// <summary>
        /// 共有データをインスタンス化
        /// 
        ///  ※ここでは例外投げない。
        /// </summary>
        private static void ReadInternalInstance()
        {
            // Monitor locks are reentrant, so taking lockObj again while the InternalSetting
            // getter already holds it does not block.
            lock (lockObj)
            {
                try
                {
                    _internalSetting = ReadSettingXml(InternalSettingPath);
                    return;
                }
                catch
                {
                    return;
                }
            }
        }

        public class ProductDetailDefine
        {
            [XmlAttribute("Id")]
            public string ProductId { get; set; }
        }

        [XmlElement("Product")]
        public ProductDetailDefine ProductDetail { get; set; }

        [XmlIgnore]
        public string ProductId
        {
            get
            {
                return ProductDetail.ProductId;
            }
        }

        [XmlIgnore]
        public string ProductRegistryKey
        {
            get
            {
                // Wraps the upper-cased Id in braces; for example, an Id of "ab12" gives "{AB12}".
                return "{" + ProductId.ToUpper() + "}";
            }
        }

        /// <summary>
        /// 空のコンストラクタ。
        /// XMLへのデシリアライズを可能にします。
        /// </summary>
        public ProductInfoDefine() { }
    }
}
