/*
 * Splits request payloads into CTAPHID HID reports and rebuilds the reply. SplitTelem2Packet cuts
 * the payload into one initialization packet and then continuation packets. The initialization
 * packet holds the channel id, command and length. Each continuation packet holds the channel id
 * and a sequence number. Every packet starts with the report id and is zero-padded to 65 bytes.
 * Send only writes these packets. SendAndReceive also reads back one response message. Each call
 * opens and disposes its own HidStream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HidSharp;
using log4net;
using Misaria.Norterel.Fido2.Utils.Network;

namespace Misaria.Norterel.Fido2.Device.Hid
{
    public static class ApduUtils
    {
        static readonly log4net.ILog _Log = LogManager.GetLogger(nameof(ApduUtils));
        const int PacketLength = 64;
        /// <summary>
        /// The header is channel id (4) + command (1) + byte count (2), which leaves 57 payload
        /// bytes.
        /// </summary>
        const int FirstPacketHeaderLength = 7;
        /// <summary>
        /// The header is channel id (4) + sequence (1), which leaves 59 payload bytes per
        /// continuation packet.
        /// </summary>
        const int SubsequentPacketHeaderLength = 5;
        const int SubsequentPacketSeqMask = 0x7f;
        const int SubsequentPacketMaxCount = 0x100 / 2;
        /// <summary>
        /// 57 + 128 × 59 = 7609: one initialization packet plus continuation packets with sequence
        /// numbers 0 through 127.
        /// </summary>
        const int MaxPayloadLength = 7609;
        const int DeviceTimeoutMsec = 60000;

        public static void Send(IHidUsbDeviceParameter fido2Device, IHidRequestTelem telem)
        {
            // If the device cannot be opened the call returns silently, and write errors are only
            // logged.
            if (fido2Device.Device.TryOpen(out HidStream stream))
            {
                using (stream)
                {
                    try
                    {
                        stream.ReadTimeout = DeviceTimeoutMsec;
                        var packetList = SplitTelem2Packet(fido2Device, telem);
                        foreach (var p in packetList)
                        {
                            stream.Write(p);
                        }
                    }
                    catch(Exception ex)
                    {
                        _Log.Debug("Send failed.(hide exception)", ex);
                    }
                }
            }
        }

        public static byte[] SendAndReceive(IHidUsbDeviceParameter fido2Device, IHidRequestTelem telem, bool keepAliveWait = true)
        {
            if (fido2Device.Device.TryOpen(out HidStream stream))
            {
                using (stream)
                {
                    try
                    {
                        stream.ReadTimeout = DeviceTimeoutMsec;
                        var packetList = SplitTelem2Packet(fido2Device, telem);
                        foreach (var p in packetList)
                        {
                            stream.Write(p);
                        }
                        List<byte> resultBinaryList;
                        HidCommands hidCommand;
                        int binaryCount;
                        int readLen;
                        // Each pass clears the result list, so only the last message read is
                        // returned. When keepAliveWait is false, a KeepAlive message is returned
                        // as it is.
                        do
                        {
                            resultBinaryList = new List<byte>();
                            // Reports read back begin with the report id at index 0. So the
                            // channel id is at 1–4, the command at 5 and the byte count at 6–7.
                            byte[] data = stream.Read();
                            int cid = data.Skip(1).Take(4).ToArray().ToInt32();
                            hidCommand = HidConstants.GetHidCommand(data[5]);
                            binaryCount = data.Skip(6).Take(2).ToArray().ToInt16();

                            // This is the number of payload bytes in the first report; a 65-byte
                            // report gives 57.
                            readLen = data.Length - (FirstPacketHeaderLength + 1);

                            if (readLen >= binaryCount)
                            {
                                // The result keeps the 8-byte report header in front of the
                                // payload, cut to binaryCount payload bytes.
                                resultBinaryList.AddRange(data.Take(binaryCount + FirstPacketHeaderLength + 1).ToArray());

                            }
                            else
                            {
                                // In this branch the whole first report, header included, is kept,
                                // and continuation reports add only payload.
                                resultBinaryList.AddRange(data);
                                //NOTE:第一パケットに収まらない場合残りパケットを取得
                                while (readLen < binaryCount)
                                {
                                    byte[] subsequentPacket = stream.Read();
                                    // Continuation data starts after the report id, channel id and
                                    // sequence byte, and the last report is cut to the bytes still
                                    // needed. Example with binaryCount 100: 57 bytes come from the
                                    // first report, then min(59, 43) = 43, giving a 108-byte
                                    // result.
                                    int subsequentReadLen = subsequentPacket.Length - (SubsequentPacketHeaderLength + 1);
                                    int remainingByte = binaryCount - readLen;
                                    subsequentReadLen = subsequentReadLen < remainingByte ? subsequentReadLen : remainingByte;
                                    readLen += subsequentReadLen;
                                    resultBinaryList.AddRange(subsequentPacket.Skip(SubsequentPacketHeaderLength + 1).Take(subsequentReadLen).ToArray());
                                }
                            }
                        } while ((hidCommand == HidCommands.KeepAlive) && keepAliveWait); // BackupKeyはKeepAliveコマンドを連続して返却してきて、その先に本来のレスポンスがあるので
                        _Log.Debug("readLen:" + readLen + " binaryCount:" + binaryCount);
                        return resultBinaryList.ToArray();
                    }
                    catch (Exception ex)
                    {
                        // Any exception while writing or reading is rethrown wrapped in this
                        // single exception type.
                        throw new Fido2ApduCommunicateException("Apdu communicate failed.", ex);
                    }
                }
            }

            throw new Fido2ApduCommunicateException("TryOpen failed.");
        }

        private static byte[][] SplitTelem2Packet(IHidUsbDeviceParameter fido2Device, IHidRequestTelem telem)
        {
            var payload = telem.GetPayload();
            if (payload.Length > MaxPayloadLength)
            {
                throw new InvalidOperationException("Payload is too long.");
            }
            // The channel id is read through the device parameter on every call, so packets always
            // use the current channel.
            var cidBytes = fido2Device.Cid.Serialize();


            var returnBytes = new List<byte[]>();
            bool firstFlag = true;
            int payloadIndex = 0;
            int seqCount = 0;
            while (true)
            {
                int binaryLen;

                if (firstFlag)
                {
                    binaryLen = PacketLength - FirstPacketHeaderLength;
                }
                else
                {
                    binaryLen = PacketLength - SubsequentPacketHeaderLength;  // 64-5 => 59
                }
                var binary = payload.Skip(payloadIndex).Take(binaryLen).ToArray();  //最大59、最小0

                List<byte> packet = new List<byte>();
                packet.Add(fido2Device.ReportId);
                packet.AddRange(cidBytes);
                if (firstFlag)
                {
                    packet.Add((byte)telem.HidCommand);
                    // The initialization packet carries the length of the whole payload, not just
                    // this packet's part.
                    packet.AddRange(((short)payload.Length).Serialize());
                }
                else
                {
                    // Sequence numbers start at 0 for the first continuation packet. Within the
                    // 7609-byte limit they never go above 127, so the mask never changes them.
                    packet.Add((byte)(seqCount & SubsequentPacketSeqMask));  // 0x80超えない。
                    seqCount++;
                }
                packet.AddRange(binary);
                // Padding to 65 bytes (report id plus 64) makes every write a full report.
                while (packet.Count < PacketLength + 1)
                {
                    packet.Add(0);
                }

                returnBytes.Add(packet.ToArray());

                payloadIndex += binary.Length;
                // An empty payload still produces exactly one initialization packet with length
                // zero. A 100-byte payload produces two packets: 57 bytes, then 43 bytes plus
                // padding.
                if (payloadIndex >= payload.Length)
                {
                    break;
                }
                firstFlag = false;
            }

            return returnBytes.ToArray();
        }
    }
}
