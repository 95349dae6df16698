using System.Xml.Serialization;

namespace Misaria.Norterel.Standalone.Common.Define
{
    /// <summary>
    /// 組織情報（ライセンス定義の Organization 要素）
    /// </summary>
    public class OrganizationInfo
    {
        /// <summary>
        /// 組織ID
        /// </summary>
        [XmlAttribute("Id")]
        public string Id { get; set; }

        /// <summary>
        /// 組織名
        /// </summary>
        [XmlAttribute("Name")]
        public string Name { get; set; }
    }
}
