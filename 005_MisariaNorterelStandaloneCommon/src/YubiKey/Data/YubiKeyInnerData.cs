using System.Xml.Serialization;
using Misaria.Norterel.Standalone.Common.Util;

namespace Misaria.Norterel.Standalone.Common.YubiKey.Data
{
    /// <summary>
    /// One registered key of the licence's YubiKey list: its public id (Prefix), 6-byte private id
    /// and 16-byte AES key; the byte values are kept as hex attributes in the XML.
    /// </summary>
    public class YubiKeyInnerData
    {
        [XmlAttribute("Prefix")]
        public string Prefix { get; set; }

        [XmlIgnore]
        public byte[] PrivateId { get; set; }

        [XmlAttribute("PrivateId")]
        public string PrivateIdHex
        {
            get { return HexUtils.BytesToString(PrivateId); }
            set { PrivateId = HexUtils.StringToBytes(value); }
        }

        [XmlIgnore]
        public byte[] AesKey { get; set; }

        [XmlAttribute("AesKey")]
        public string AesKeyHex
        {
            get { return HexUtils.BytesToString(AesKey); }
            set { AesKey = HexUtils.StringToBytes(value); }
        }
    }
}
