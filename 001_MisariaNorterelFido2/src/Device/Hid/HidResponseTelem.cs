using System.Linq;
using PeterO.Cbor;
using Misaria.Norterel.Fido2.Utils.Network;
using Misaria.Norterel.Fido2.Utils.Serialize;
using Misaria.Norterel.Fido2.Device.Telem;
using Org.BouncyCastle.Utilities;

namespace Misaria.Norterel.Fido2.Device.Hid
{
    /// <summary>
    /// HIDデバイス応答テレム
    /// </summary>
    public abstract class HidResponseTelem : IByteArrayDeserializable
    {
        /// <summary>
        /// バイト配列からオブジェクト情報に変換
        /// </summary>
        /// <param name="bytes">バイト配列</param>
        public abstract void ReadByteArray(byte[] bytes);

        /// <summary>
        /// Gets or sets the channel identifier.
        /// </summary>
        /// <value>The channel identifier.</value>
        public int Cid { get; set; } = -1;

        /// <summary>
        /// Gets or sets the hid command.
        /// </summary>
        /// <value>The hid command.</value>
        public HidCommands HidCommand { get; set; }


        /// <summary>
        /// 応答バィト配列よりHIDレスポンスオブジェクトを作成する
        /// </summary>
        /// <returns>The hid response telem.</returns>
        /// <param name="response">Response.</param>
        public static HidResponseTelem CreateHidResponseTelem(byte[] response)
        {
            // Only a null buffer is handled. A buffer shorter than 8 bytes fails on the index
            // read.
            if (response == null)
            {
                return null;
            }

            // 2～5バイト目からチャネルIDを取得
            int unCid = NetworkEndianUtils.ToInt32(response.Skip(1).Take(4).ToArray());

            // HIDコマンドIDの取得
            var cmd = HidConstants.GetHidCommand(response[5]);

            // ペイロードレングス
            int packetLen = NetworkEndianUtils.ToInt16(response.Skip(6).Take(2).ToArray());

            // ペイロード部の取り出し
            var responsePaload = response.Skip(8).ToArray();

            HidResponseTelem telem = null;
            switch (cmd)
            {
                case HidCommands.Init:
                    telem = new HidInitCommandResponseTelem();
                    break;

                case HidCommands.Message:
                    telem = new HidMessageCommandResponseTelem();
                    break;

                case HidCommands.Error:
                    telem = new HidErrorCommandResponseTelem();
                    break;

                case HidCommands.Cbor:
                    telem = new HidCborCommandResponseTelem();
                    break;

                default:
                    // Commands without a dedicated type keep their raw payload bytes.
                    telem = new HidSimpleBytesCommandResponseTelem();
                    break;
            }

            if (telem == null)
            {
                return null;
            }

            telem.Cid = unCid;
            telem.HidCommand = cmd;
            // Cid and HidCommand are set before ReadByteArray runs, so a subclass's parse logic
            // can rely on them.
            telem.ReadByteArray(responsePaload);
            return telem;
        }
    }


    /// <summary>
    /// HIDデバイス初期化コマンド応答テレム
    /// </summary>
    public class HidInitCommandResponseTelem : HidResponseTelem
    {
        /// <summary>
        /// Gets or sets the nonce.
        /// </summary>
        /// <value>The nonce.</value>
        public long Nonce { get; set; }

        /// <summary>
        /// Gets or sets the allocated cid.
        /// </summary>
        /// <value>The allocated cid.</value>
        public int AllocatedCid { get; set; } = -1;

        /// <summary>
        /// Gets or sets the u2 f hid protocol version.
        /// </summary>
        /// <value>The u2 f hid protocol version.</value>
        public int U2FHidProtocolVersion { get; set; }

        /// <summary>
        /// Gets or sets the major device version.
        /// </summary>
        /// <value>The major device version.</value>
        public int MajorDeviceVersion { get; set; }

        /// <summary>
        /// Gets or sets the minor device version.
        /// </summary>
        /// <value>The minor device version.</value>
        public int MinorDeviceVersion { get; set; }

        /// <summary>
        /// Gets or sets the build device version.
        /// </summary>
        /// <value>The build device version.</value>
        public int BuildDeviceVersion { get; set; }

        /// <summary>
        /// Gets or sets the capabilites.
        /// </summary>
        /// <value>The capabilites.</value>
        public byte[] Capabilites { get; set; }

        /// <summary>
        /// Wink コマンド可 or 不可
        /// </summary>
        public bool CanWink
        {
            get
            {
                if (Capabilites != null && Capabilites.Length > 0)
                {
                    // Bit 0x01 of the first capability byte marks wink support.
                    if ((Capabilites[0] & 0x01) != 0)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="HidInitCommandResponseTelem"/> can cbor suport.
        /// </summary>
        /// <value><c>true</c> if can cbor; otherwise, <c>false</c>.</value>
        public bool CanCbor
        {
            get
            {
                if (Capabilites != null && Capabilites.Length > 0)
                {
                    // Bit 0x04 of the first capability byte marks CBOR support.
                    if ((Capabilites[0] & 0x04) != 0)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// バイト配列からオブジェクト情報に変換
        /// </summary>
        /// <param name="bytes">バイト配列</param>
        public override void ReadByteArray(byte[] bytes)
        {
            // Layout is nonce 8 bytes, then CID 4 bytes, then one byte each for protocol, major,
            // minor and build version, then capabilities. For example, 17 payload bytes leave a
            // 1-byte capability array. Fewer than 16 bytes throws.
            Nonce = NetworkEndianUtils.ToLong(bytes.Skip(0).Take(8).ToArray());
            AllocatedCid = NetworkEndianUtils.ToInt32(bytes.Skip(8).Take(4).ToArray());
            U2FHidProtocolVersion = bytes[12];
            MajorDeviceVersion = bytes[13];
            MinorDeviceVersion = bytes[14];
            BuildDeviceVersion = bytes[15];
            // Capabilities take every remaining byte, including any trailing padding.
            Capabilites = bytes.Skip(16).ToArray();
        }
    }


    /// <summary>
    /// HIDデバイスメッセージコマンド応答テレム
    /// </summary>
    public class HidMessageCommandResponseTelem : HidResponseTelem
    {
        /// <summary>
        /// Gets or sets the response code.
        /// </summary>
        /// <value>The response code.</value>
        public HidResponseStatus ResponseCode { get; set; } = HidResponseStatus.SwUnknown;

        /// <summary>
        /// Gets or sets the message response.
        /// </summary>
        /// <value>The message response.</value>
        public byte[] MessageResponse { get; set; }

        /// <summary>
        /// バイト配列からオブジェクト情報に変換
        /// </summary>
        /// <param name="bytes">バイト配列</param>
        public override void ReadByteArray(byte[] bytes)
        {
            // The last 2 bytes are the big-endian status word, and everything before them is the
            // message. A 2-byte payload gives an empty message. Fewer than 2 bytes makes the index
            // negative and the read fails.
            MessageResponse = bytes.Take(bytes.Length - 2).ToArray();
            ResponseCode = HidConstants.GetHidResponseStatus(NetworkEndianUtils.ToInt16(bytes.Skip(bytes.Length - 2).Take(2).ToArray()));
        }
    }


    /// <summary>
    /// 単純バイト配列HIDデバイスコマンド応答テレム
    /// </summary>
    public class HidSimpleBytesCommandResponseTelem : HidResponseTelem
    {
        /// <summary>
        /// Gets or sets the message response.
        /// </summary>
        /// <value>The message response.</value>
        public byte[] MessageResponse { get; set; }

        /// <summary>
        /// バイト配列からオブジェクト情報に変換
        /// </summary>
        /// <param name="bytes">バイト配列</param>
        public override void ReadByteArray(byte[] bytes)
        {
            if (bytes == null)
            {
                return;
            }

            // The same array is kept, not a copy. A null input leaves the previous value in place.
            MessageResponse = bytes;
        }

    }


    /// <summary>
    /// HIDデバイスエラーコマンド応答テレム
    /// </summary>
    public class HidErrorCommandResponseTelem : HidResponseTelem, ICtapResult
    {
        /// <summary>
        /// Gets the result code.
        /// </summary>
        /// <value>The result code.</value>
        public byte ResultCode
        {
            get
            {
                // Returns 0 before parsing, so an unparsed telem cannot be told apart from a zero
                // result code.
                if (CborResponse == null) return 0;

                return CborResponse.ResultCode;
            }
        }

        /// <summary>
        /// Gets the CBOR response.
        /// </summary>
        /// <value>The CBOR response.</value>
        public CborCommandResponseTelem CborResponse { get; private set; }

        /// <summary>
        /// バイト配列からオブジェクト情報に変換
        /// </summary>
        /// <param name="bytes">バイト配列</param>
        public override void ReadByteArray(byte[] bytes)
        {
            var cborRes = new CborCommandResponseTelem();
            cborRes.ReadByteArray(bytes);

            CborResponse = cborRes;
        }
    }


    /// <summary>
    /// HIDデバイスCBORコマンド応答テレム
    /// </summary>
    public class HidCborCommandResponseTelem : HidResponseTelem, ICtapResult
    {
        /// <summary>
        /// Gets the result code.
        /// </summary>
        /// <value>The result code.</value>
        public byte ResultCode
        {
            get
            {
                // Returns 0 until ReadByteArray has run.
                if (CborResponse == null) return 0;

                return CborResponse.ResultCode;
            }
        }

        /// <summary>
        /// Gets the response.
        /// </summary>
        /// <value>The response.</value>
        public CBORObject Response
        {
            get
            {
                // Null until parsed.
                return CborResponse?.Response;
            }
        }

        /// <summary>
        /// Gets the CBOR response.
        /// </summary>
        /// <value>The CBOR response.</value>
        public CborCommandResponseTelem CborResponse { get; private set; }


        /// <summary>
        /// バイト配列からオブジェクト情報に変換
        /// </summary>
        /// <param name="bytes">バイト配列</param>
        public override void ReadByteArray(byte[] bytes)
        {
            var cborRes = new CborCommandResponseTelem();
            cborRes.ReadByteArray(bytes);

            CborResponse = cborRes;
        }
    }
}
