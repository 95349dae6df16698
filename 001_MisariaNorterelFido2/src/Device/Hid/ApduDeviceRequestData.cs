/*
 * Builds an extended-length APDU from CTAP1 (U2F) request fields: CLA, INS, P1 and P2, then a zero
 * byte, then a two-byte payload length from NetworkEndianUtils, then the payload.
 * ApduDeviceRequestData and the U2F request classes both call this shared extension, so the byte
 * layout is defined in one place.
 */
using log4net;
using Misaria.Norterel.Fido2.Utils.Serialize;
using System;
using System.Collections.Generic;
using System.Linq;
using Misaria.Norterel.Fido2.Utils.Network;

namespace Misaria.Norterel.Fido2.Device.Hid
{
    public static class ApduDeviceRequestDataExt
    {
        public static byte[] GetByteArray(this IApduDeviceRequestData apduData)
        {
            List<byte> byteList = new List<byte>();
            var payload = apduData.Payload;
            // A null payload is encoded as length zero, which gives a bare 7-byte header.
            if (payload == null)
            {
                payload = new byte[0];
            }

            // The length field is two bytes, so 0xffff (65,535) is the largest payload accepted.
            if (payload.Length > 0xffff)
            {
                throw new InvalidOperationException("RequestData is too long.");
            }

            byteList.Add(apduData.Cla);
            byteList.Add(apduData.Ins);
            byteList.Add(apduData.Parameter1);
            byteList.Add(apduData.Parameter2);
            // The zero byte plus two length bytes form the extended Lc field, so a 3-byte payload
            // puts 00 00 03 after P2.
            byteList.Add(0x00);
            byteList.AddRange(NetworkEndianUtils.Serialize((short)payload.Length));
            byteList.AddRange(payload);

            return byteList.ToArray();

        }
    }

    public class ApduDeviceRequestData : IApduDeviceRequestData
    {
        public virtual byte Cla { get; set; } = 0x00;
        public virtual byte Ins { get; set; } = 0x00;
        public virtual byte Parameter1 { get; set; } = 0x00;
        public virtual byte Parameter2 { get; set; } = 0x00;
        /// <summary>
        /// Null is allowed and is serialized as an empty payload.
        /// </summary>
        public virtual byte[] Payload { get; set; } = null;

        public byte[] GetByteArray()
        {
            return ApduDeviceRequestDataExt.GetByteArray(this);
        }
    }

    /// <summary>
    /// リクエストデータのインターフェイス。
    /// リクエストデータクラスから配列を作成する拡張メソッドを実装する。
    /// </summary>
    public interface IApduDeviceRequestData : IByteArraySerializable
    {
        /// <summary>
        /// Byte: CLA
        ///  命令クラス。
        /// </summary>
        byte Cla { get; }

        /// <summary>
        /// Byte: INS
        /// U2Fコマンド
        /// </summary>
        byte Ins { get; }

        /// <summary>
        /// Byte: P1
        /// Parameter 1
        /// </summary>
        byte Parameter1 { get; }

        /// <summary>
        /// Byte: P2
        /// Parameter 2
        /// </summary>
        byte Parameter2 { get; }

        byte[] Payload { get; }
    }
}
