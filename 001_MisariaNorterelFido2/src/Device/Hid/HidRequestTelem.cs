using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using PeterO.Cbor;
using Misaria.Norterel.Fido2.Device.Ctap;
using Misaria.Norterel.Fido2.Device.Telem;
using Misaria.Norterel.Fido2.Extensions;
using Misaria.Norterel.Fido2.Utils.Network;
using Misaria.Norterel.Fido2.Utils.Serialize;

namespace Misaria.Norterel.Fido2.Device.Hid
{
    /// <summary>
    /// Empty body packet
    /// </summary>
    public class EmptyPayloadHidRequestTelem : EmptyPayloadRequestTelem, IHidRequestTelem
    {
        /// <summary>
        /// Gets or sets the hid command.
        /// </summary>
        /// <value>The hid command.</value>
        public HidCommands HidCommand { get; set; }
    }


    /// <summary>
    /// 単純なバイト配列ペイロードHIDパケット(チャンクごとに分割が必要ないデータを保持する)
    /// </summary>
    public class SimpleBytePayloadHidRequestTelem : SimpleBytePayloadRequestTelem, IHidRequestTelem
    {
        /// <summary>
        /// Gets or sets the hid command.
        /// </summary>
        /// <value>The hid command.</value>
        public HidCommands HidCommand { get; set; }
    }


    /// <summary>
    /// HIDコマンドCBORオブジェクトリクエストテレム
    /// </summary>
    public class CborPayloadHidRequestTelem : CborPayloadRequestTelem, IHidRequestTelem
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CborPayloadHidRequestTelem"/> class.
        /// </summary>
        public CborPayloadHidRequestTelem() : base() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="CborPayloadHidRequestTelem"/> class.
        /// </summary>
        /// <param name="parent">Parent.</param>
        public CborPayloadHidRequestTelem(CborPayloadRequestTelem parent) : base(parent) { }

        /// <summary>
        /// Gets the hid command.
        /// </summary>
        /// <value>The hid command.</value>
        public virtual HidCommands HidCommand
        {
            get
            {
                return HidCommands.Cbor;
            }

            set
            {
                // The command is fixed to Cbor; setting it throws, including when done through the
                // interface setter.
                throw new InvalidOperationException("Can't set HidCommand. HidCommand is CBOR only.");
            }
        }
    }



    /// <summary>
    /// シリアライズ可能なHIDコマンドオブジェクトリクエストテレム
    /// </summary>
    public class SerializablePayloadHidRequestTelem : IHidRequestTelem
    {
        /// <summary>
        /// Gets or sets the hid command.
        /// </summary>
        /// <value>The hid command.</value>
        public HidCommands HidCommand { get; set; }
        public IByteArraySerializable PayloadProvider { get; set; }
        public virtual byte[] GetPayload()
        {
            // Without a payload provider the payload is null, not an empty array.
            if (PayloadProvider != null)
            {
                return PayloadProvider.GetByteArray();
            }

            return null;
        }
    }


    /// <summary>
    /// HID 初期化要求時データ
    /// </summary>
    public class HidInitializeRequestData : IByteArraySerializable
    {
        /// <summary>
        /// Gets or sets the nonce.
        /// </summary>
        /// <value>The nonce.</value>
        public long Nonce { get; set; }

        /// <summary>
        /// バイト配列に変換する
        /// </summary>
        /// <returns>The byte array.</returns>
        public byte[] GetByteArray()
        {
            // The payload is exactly the 8-byte nonce in network (big-endian) order.
            var body = new List<byte>();

            // ここにコマンドデータを作成する(唯一データペイロードはNonceの8byte)
            body.AddRange(NetworkEndianUtils.Serialize(Nonce));

            return body.ToArray();
        }
    }
}
