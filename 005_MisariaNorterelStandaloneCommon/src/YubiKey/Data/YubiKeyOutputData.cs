/*
 * Holds one 16-byte encrypted OTP block and its AES-decrypted 16-byte plain form, and reads the
 * private ID, counters, timestamp, random value and checksum from fixed offsets. The constructors
 * accept raw bytes, a modhex string or a stream, or build a fresh block from innerData. Every path
 * ends in SetData, which decrypts with innerData.AesKey and throws unless the private ID matches
 * and the CRC checks. So any instance that was built without an exception agrees with the
 * innerData it was given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace Misaria.Norterel.Standalone.Common.YubiKey.Data
{
    public class YubiKeyOutputData
    {
        /// <summary>
        /// The encrypted 16 bytes exactly as given; this is what gets written to storage.
        /// </summary>
        public byte[] OriginalData { get; private set; }

        byte[] plainData;
        /// <summary>
        /// Plain layout: bytes 0-5 private ID, 6-7 usage counter, 8-10 timestamp, 11 session
        /// counter, 12-13 random, 14-15 CRC; BitConverter reads the multi-byte fields in host byte
        /// order.
        /// </summary>
        public byte[] PrivateId => plainData.Take(6).ToArray();
        public ushort UsageCounter => BitConverter.ToUInt16(plainData, 6);
        /// <summary>
        /// The 24-bit timestamp is the low two bytes plus byte 10 shifted by 16, so bytes 01 02 03
        /// give 0x030201.
        /// </summary>
        public uint Timestamp => BitConverter.ToUInt16(plainData, 8) + ((uint)plainData[10] << 16);
        public byte SessionCounter => plainData[11];
        public ushort Random => BitConverter.ToUInt16(plainData, 12);
        public ushort CheckSum => BitConverter.ToUInt16(plainData, 14);

        public YubiKeyOutputData(YubiKeyInnerData innerData, byte[] binData)
        {
            SetData(innerData, binData);
        }

        public YubiKeyOutputData(YubiKeyInnerData innerData, string data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data is null.");
            }

            string modHex;

            // A 44-character string keeps only its last 32 characters, and 32 modhex characters
            // encode the 16 bytes SetData needs.
            if (data.Length == 44)
            {
                // Can also get data as OTP.
                modHex = data.Substring(12, 32);
            }
            else if (data.Length == 32)
            {
                modHex = data;
            }
            else
            {
                throw new YubicoOtpException(YubicoOtpVerifyResult.BadOtp, "data is neither otp nor data modhex.");
            }

            SetData(innerData, YubicoOtpUtils.ConvertModHexToBinary(modHex));
        }

        public YubiKeyOutputData(YubiKeyInnerData innerData, Stream stream)
        {
            // 途中でエラーが発生しても中途半端に暗号ライブラリが動作しないように集めておく。
            // 仕様上、小さいデータ分の暗号化・複合化しか行わないのでメモリ効率への考慮は無用。

            if (stream == null)
            {
                throw new ArgumentNullException("stream is null.");
            }
            // This constructor disposes the caller's stream once it has been read.
            using (stream)
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                SetData(innerData, ms.ToArray());
            }
        }

        public YubiKeyOutputData(YubiKeyInnerData innerData)
        {
            // 途中でエラーが発生しても中途半端に暗号ライブラリが動作しないように集めておく。
            // 仕様上、小さいデータ分の暗号化・複合化しか行わないのでメモリ効率への考慮は無用。
            using (var plainStream = new MemoryStream())
            {
                // Builds the plain block with usage counter, timestamp and session byte all zero;
                // with a 6-byte PrivateId, the fields before the CRC total the 14 bytes
                // CalculateCrc reads.
                plainStream.Write(innerData.PrivateId, 0, innerData.PrivateId.Length);
                // TUIDとして使うはずデータ用のbyte配列はスキップ
                plainStream.Write(new byte[2], 0, 2);
                // タイムスタンプ配列はスキップ
                plainStream.Write(new byte[3], 0, 3);
                // セッション（？）はスキップ
                plainStream.WriteByte(0);
                // Random
                var rnd = new byte[2];
                // Two random bytes fill bytes 12-13.
                using (var rng = new RNGCryptoServiceProvider())
                {
                    rng.GetBytes(rnd);
                }
                plainStream.Write(rnd, 0, 2);
                // Crc (計算で使ったメモリストリームの残りデータ群から求める)
                var crc = BitConverter.GetBytes(CalculateCrc(plainStream.ToArray()));
                plainStream.Write(crc, 0, crc.Length);

                var rawBytes = plainStream.ToArray();

                using (var encryptedStream = new MemoryStream())
                {
                    using (var crypt = this.GetYubiKeyCryptoServiceProvider(innerData.AesKey))
                    using (var cst = new CryptoStream(encryptedStream, crypt.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cst.Write(rawBytes, 0, rawBytes.Length);
                        // Sixteen bytes are exactly one AES block, so zero padding adds nothing
                        // and the ciphertext passes the 16-byte check in SetData.
                        cst.FlushFinalBlock();
                    }

                    var bytes = encryptedStream.ToArray();
                    // 他はオブジェクトの組み立てが目的なので、最終結果はこちらで位置決め
                    SetData(innerData, bytes); 
                }
            }
        }

        void SetData(YubiKeyInnerData innerData, byte[] binData)
        {
            if (binData == null)
            {
                throw new ArgumentNullException("binData is null.");
            }
            if (binData.Length != 16)
            {
                throw new YubicoOtpException(YubicoOtpVerifyResult.BadOtp, "binData.Length != 16.");
            }

            // Assigned before decryption, so it already holds the input if a later check throws.
            OriginalData = binData;

            using (var ms = new MemoryStream())
            {
                using (var crypt = GetYubiKeyCryptoServiceProvider(innerData.AesKey))
                using (var cst = new CryptoStream(ms, crypt.CreateDecryptor(), CryptoStreamMode.Write))
                {
                    // ECB on one block with zero padding decrypts 16 bytes to exactly 16 plain
                    // bytes; a wrong key does not fail here but gives bytes that fail the checks
                    // below.
                    cst.Write(binData, 0, binData.Length);
                    cst.FlushFinalBlock();
                }
                plainData = ms.ToArray();
            }

            if (!innerData.PrivateId.SequenceEqual(PrivateId))
            {
                throw new YubicoOtpException(YubicoOtpVerifyResult.BadOtp, "PrivateId does not match.");
            }

            // The stored checksum must equal one recomputed over bytes 0-13.
            if (CalculateCrc(plainData) != CheckSum)
            {
                throw new YubicoOtpException(YubicoOtpVerifyResult.BadOtp, "Crc does not match.");
            }
        }

        ushort CalculateCrc(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException("bytes is null.");
            }
            if (bytes.Length < 14)
            {
                throw new ArgumentException("bytes.Length must be at least 14.");
            }

            // CRC-16 with start value 0x5af0, processed low bit first with the reflected
            // polynomial 0x8408; for a first byte of 0x00, the first two shifts give 0x2d78 and
            // then 0x16bc.
            int crc = 0x5af0;

            for (var i = 0; i < 14; i++)
            {
                crc = crc ^ (bytes[i] & 0xff);

                for (var j = 0; j < 8; j++)
                {
                    int n = crc & 1;
                    crc = crc >> 1;

                    if (n != 0)
                    {
                        crc = crc ^ 0x8408;
                    }
                }
            }

            // crc stays within 16 bits throughout, so the cast keeps the whole value.
            return unchecked((ushort)crc);
        }

        AesCryptoServiceProvider GetYubiKeyCryptoServiceProvider(byte[] aesKey)
        {
            var crypt = new AesCryptoServiceProvider();

            // AES-128 in ECB mode with zero padding: each 16-byte block is handled on its own,
            // with no IV.
            crypt.BlockSize = 128;
            crypt.KeySize = 128;
            crypt.Mode = CipherMode.ECB;
            crypt.Padding = PaddingMode.Zeros;
            crypt.Key = aesKey;

            return crypt;
        }
    }
}
