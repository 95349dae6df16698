/*
 * Serializes a single UUID to XML in a file under the common application data folder.
 * EnvironmentUtils.GetComputerUuid writes it after each successful WMI read and reads it back when
 * WMI fails.
 */
using Misaria.Norterel.Standalone.Common.Util;
using System;
using System.IO;
using System.Xml.Serialization;

namespace Misaria.Norterel.Standalone.Common.Environment
{
    /// <summary>
    /// The root element is UuidCache, and its only child is the Uuid element.
    /// </summary>
    [XmlRoot("UuidCache")]
    public class UuidCacheDefine
    {
        public static string InternalSettingPath
        {
            get { return EnvironmentUtils.ProgramDataPath + @"\NorteRel\Standalone\Setting\" + settingFileName; }
        }

        private const string settingFileName = "UuidCache.xml";

        /// <summary>
        /// UUID
        /// </summary>
        [XmlElement("Uuid")]
        public string Uuid { get; set; }

        /// <summary>
        /// Any exception from reading or deserializing makes this return null instead of throwing.
        /// </summary>
        public static string ReadUuid()
        {
            try
            {
                return ReadSettingXml().Uuid;
            }
            catch
            {
                return null;
            }
        }

        private static UuidCacheDefine ReadSettingXml()
        {
            return SimpleXmlOperator.ReadXml<UuidCacheDefine>(InternalSettingPath);
        }

        public static void WriteUuid(string uuid)
        {
            // Creates the whole folder chain on first use, since the cache file's directory may
            // not exist yet.
            string directoryPath = Path.GetDirectoryName(InternalSettingPath);
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }
            var uuidCacheObj = new UuidCacheDefine()
            {
                Uuid = uuid
            };
            SimpleXmlOperator.WriteXml(InternalSettingPath, uuidCacheObj);
        }

    }
}
