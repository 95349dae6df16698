/*
 * Converts objects of type T to XML and back with XmlSerializer, over streams, file paths or a
 * byte array; a new serializer is built on each call.
 */
using System.IO;
using System.Xml.Serialization;

namespace Misaria.Norterel.Standalone.Common.Util
{
    public class SimpleXmlOperator
    {
        public static T ReadXml<T>(Stream s) where T : class
        {
            T value = null;

            // Copies the whole stream into memory from its current position and then parses it; s
            // is left open for the caller.
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                ms.Seek(0, SeekOrigin.Begin);

                var serializer = new XmlSerializer(typeof(T));
                value = (T)serializer.Deserialize(ms);
            }

            return value;
        }

        public static T ReadXml<T>(string filePath) where T : class
        {
            // FileShare.ReadWrite lets the file be read while other handles hold it open for
            // writing.
            using (var fs = new FileStream(filePath, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite))
            {
                return ReadXml<T>(fs);
            }
        }

        public static void WriteXml<T>(Stream s, T obj) where T : class
        {
            using (var ms = new MemoryStream())
            {
                var serializer = new XmlSerializer(typeof(T));
                // Writes straight into s, which stays open and belongs to the caller.
                serializer.Serialize(s, obj);
            }
        }

        public static void WriteXml<T>(string filePath, T obj) where T : class
        {
            // FileMode.Create truncates an existing file or creates a new one.
            using (var fs = new FileStream(filePath, FileMode.Create))
            {
                WriteXml<T>(fs, obj);
            }
        }

        public static T ReadXml<T>(byte[] resp) where T : class
        {
            T value = null;

            // The array is parsed from its start.
            using (var ms = new MemoryStream(resp))
            {
                var serializer = new XmlSerializer(typeof(T));
                value = (T)serializer.Deserialize(ms);
            }

            return value;
        }
    }
}
