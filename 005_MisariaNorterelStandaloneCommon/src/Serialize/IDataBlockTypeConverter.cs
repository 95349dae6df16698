using System;
using System.IO;

namespace Misaria.Norterel.Standalone.Common.Serialize
{
    /// <summary>
    /// Base interface for serialization converter
    /// </summary>
    public interface IDataBlockTypeConverter
    {
        /// <summary>
        /// Returns the type handled by this converter
        /// </summary>
        /// <returns>The type handled by this converter class</returns>
        Type GetBaseType();

        /// <summary>
        /// Returns the type code after serialization.
        /// </summary>
        /// <returns>serialized type code</returns>
        int GetSerializedTypeCode();

        /// <summary>
        /// Convert the specified object to packet and obtains it as a byte array
        /// </summary>
        /// <param name="prm">Object to be converted to packet</param>
        /// <returns>Byte array of packet</returns>
        byte[] ConvertToDataBytes(object prm);

        /// <summary>
        /// Convert the specified object to a packet array and write it in the specified stream
        /// </summary>
        /// <param name="stream">Stream to write packet</param>
        /// <param name="prm">Object to be converted to packet</param>
        void WriteTo(Stream stream, object prm);

        /// <summary>
        /// Read packet from stream and convert to object
        /// </summary>
        /// <param name="stream">Stream to read packet</param>
        /// <returns>Object converted from Packet</returns>
        object ConvertFromDataStream(Stream stream);
    }

    /// <summary>
    /// Type-specific converter interface for serialization
    /// </summary>
    /// <typeparam name="T">Type handled by this converter</typeparam>
    public interface IDataBlockTypeConverter<T> : IDataBlockTypeConverter
    {
        /// <summary>
        /// Convert the specified object to packet and obtains it as a byte array
        /// </summary>
        /// <param name="prm">Object to be converted to packet</param>
        /// <returns>Byte array of packet</returns>
        byte[] ConvertToDataBytes(T prm);

        /// <summary>
        /// Convert the specified object to a packet array and write it in the specified stream
        /// </summary>
        /// <param name="stream">Stream to write packet</param>
        /// <param name="prm">Object to be converted to packet</param>
        void WriteTo(Stream stream, T prm);

        /// <summary>
        /// Read packet from stream and convert to object
        /// </summary>
        /// <param name="stream">Stream to read packet</param>
        /// <returns>Object converted from Packet</returns>
        T ConvertFromDataStream(Stream stream);
    }
}
