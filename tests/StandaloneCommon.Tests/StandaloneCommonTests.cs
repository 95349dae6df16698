using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml;
using Microsoft.Win32;
using Misaria.Norterel.Standalone.Common.Define;
using Misaria.Norterel.Standalone.Common.Environment;
using Misaria.Norterel.Standalone.Common.Network;
using Misaria.Norterel.Standalone.Common.Security.Certificate;
using Misaria.Norterel.Standalone.Common.Security.Signature;
using Misaria.Norterel.Standalone.Common.Serialize;
using Misaria.Norterel.Standalone.Common.Util;
using Misaria.Norterel.Standalone.Common.YubiKey;
using Misaria.Norterel.Standalone.Common.YubiKey.Data;
using Xunit;

namespace StandaloneCommon.Tests
{
    /// <summary>005's library surface, one test per purpose that runs under Mono.</summary>
    public class StandaloneCommonTests
    {
        /// <summary>
        /// The folder that holds DomainNameCache.xml; the test below writes its cache file there.
        /// </summary>
        private static string SettingDir => EnvironmentUtils.ProgramDataPath + @"\NorteRel\Standalone\Setting\";

        // A Yubico OTP block built the way a key builds it: standard CRC-16 (ISO 13239, one's
        // complement), AES-128 over one block, modhex text after the 12-character public id.
        private static string MakeOtp(YubiKeyInnerData key, ushort usage, uint timestamp, byte session)
        {
            // Layout filled below: bytes 0-5 the private ID, 6-7 the usage counter, 8-10 the
            // timestamp, 11 the session counter, 12-13 two fixed bytes, 14-15 the checksum.
            var plain = new byte[16];
            Array.Copy(key.PrivateId, plain, 6);
            BitConverter.GetBytes(usage).CopyTo(plain, 6);
            // The 24-bit timestamp is written low byte first: 0x030201 becomes 0x01, 0x02, 0x03.
            plain[8] = (byte)timestamp; plain[9] = (byte)(timestamp >> 8); plain[10] = (byte)(timestamp >> 16);
            plain[11] = session; plain[12] = 0x34; plain[13] = 0x12;
            // Starts at 0xFFFF and covers bytes 0-13, shifting right and XOR-ing 0x8408 whenever
            // the bit shifted out is 1.
            int crc = 0xFFFF;
            for (int i = 0; i < 14; i++)
            {
                crc ^= plain[i];
                for (int j = 0; j < 8; j++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1;
            }
            // The complemented checksum is written with BitConverter, so it lands in the machine's
            // byte order.
            BitConverter.GetBytes((ushort)~crc).CopyTo(plain, 14);
            using (var aes = Aes.Create())
            {
                // One 16-byte block with no padding and no IV, so the ciphertext is exactly 16
                // bytes.
                aes.Mode = CipherMode.ECB; aes.Padding = PaddingMode.None; aes.Key = key.AesKey;
                var block = aes.CreateEncryptor().TransformFinalBlock(plain, 0, 16);
                // Each byte becomes two characters, high nibble first, indexed into the 16-letter
                // alphabet; 16 bytes give 32 characters, 44 in all after the prefix.
                return key.Prefix + string.Concat(block.Select(b => "cbdefghijklnrtuv"[b >> 4] + "" + "cbdefghijklnrtuv"[b & 15]));
            }
        }

        [Fact]
        public void YubiKeyOtpDecodesCountersAndTimestampAndRefusesAnotherKey()
        {
            var key = new YubiKeyInnerData { Prefix = "ccccccbcgujh", PrivateId = new byte[] { 1, 2, 3, 4, 5, 6 }, AesKey = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray() };
            string otp = MakeOtp(key, 7, 0x030201, 5);

            // The three counters built into the OTP must come back out after decryption and
            // checksum checking.
            var data = new YubiKeyOutputData(key, otp);
            Assert.Equal(7, data.UsageCounter);
            Assert.Equal(0x030201u, data.Timestamp);
            Assert.Equal(5, data.SessionCounter);

            // Same prefix and private ID but a different AES key, so decryption yields a block
            // whose checksum fails.
            var other = new YubiKeyInnerData { Prefix = key.Prefix, PrivateId = key.PrivateId, AesKey = new byte[16] };
            Assert.Equal(YubicoOtpVerifyResult.BadOtp, Assert.Throws<YubicoOtpException>(() => new YubiKeyOutputData(other, otp)).Result);
            // The last four characters are replaced by 'x', which is not in the 16-letter
            // alphabet, so the text cannot be a valid OTP.
            Assert.Equal(YubicoOtpVerifyResult.BadOtp, Assert.Throws<YubicoOtpException>(() => new YubiKeyOutputData(key, otp.Substring(0, 40) + "xxxx")).Result);
        }

        /// <summary>
        /// One case per supported kind: null, bool, byte, int, long, string (empty too), DateTime,
        /// four list types and a dictionary with a null and a nested list.
        /// </summary>
        public static IEnumerable<object[]> DataBlockValues => new[]
        {
            new object[] { null }, new object[] { true }, new object[] { (byte)200 }, new object[] { -5 }, new object[] { 1L << 40 },
            new object[] { "設定 text" }, new object[] { "" }, new object[] { new DateTime(2024, 2, 29, 13, 14, 15, DateTimeKind.Utc) },
            new object[] { new List<bool> { true, false } }, new object[] { new List<byte> { 1, 255 } }, new object[] { new List<int> { 1, -2 } },
            new object[] { new List<long> { long.MaxValue } }, new object[] { new List<string> { "a", "" } },
            new object[] { new Dictionary<string, object> { { "n", 3 }, { "s", "x" }, { "none", null }, { "list", new List<string> { "y" } } } },
        };

        [Theory]
        [MemberData(nameof(DataBlockValues))]
        public void DataBlockValueRoundTrips(object value)
        {
            // The round trip must return a value equal to the input, so a value that came back as
            // another numeric type would fail.
            Assert.Equal(value, DataBlockSerializer.Deserialize(DataBlockSerializer.SerializeToBytes(value)));
        }

        [Fact]
        public void DataBlockWritesTypeCodeThenPayload()
        {
            // The int 5 serializes as a four-byte little-endian type code 3 followed by the
            // four-byte little-endian value; null is type code 0 with no payload.
            Assert.Equal(new byte[] { 3, 0, 0, 0, 5, 0, 0, 0 }, DataBlockSerializer.SerializeToBytes(5));
            Assert.Equal(new byte[] { 0, 0, 0, 0 }, DataBlockSerializer.SerializeToBytes(null));
        }

        private static XmlDocument EmbeddedSignedDocument()
        {
            // Reads a private static field by reflection, so renaming that field makes GetField
            // return null and the test fail.
            var xml = (string)typeof(SignaturedXmlUtils).GetField("CorrectSignatureXml", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Without preserved whitespace, the root's FirstChild removed in the third case is not
            // a whitespace text node.
            var doc = new XmlDocument { PreserveWhitespace = false };
            doc.LoadXml(xml);
            return doc;
        }

        private static MemoryStream ToStream(XmlDocument doc)
        {
            var ms = new MemoryStream();
            doc.Save(ms);
            // Rewound so the reader starts at the first byte instead of the end left by Save.
            ms.Position = 0;
            return ms;
        }

        [Fact]
        public void SignedXmlWithTheProductCertificateIsAccepted()
        {
            // The document is checked once as a loaded XmlDocument and once read back from a
            // stream.
            Assert.True(SignaturedXmlUtils.VerifyXmlCertificate(EmbeddedSignedDocument()));
            Assert.NotNull(SignaturedXmlUtils.ReadSignaturedXml<XmlElement>(ToStream(EmbeddedSignedDocument())));
        }

        [Theory]
        [InlineData("tampered")]
        [InlineData("foreign certificate")]
        [InlineData("unsigned")]
        public void SignedXmlIsRefused(string change)
        {
            var doc = EmbeddedSignedDocument();
            if (change == "tampered")
                doc.DocumentElement.AppendChild(doc.CreateElement("Added"));
            else if (change == "foreign certificate")
                doc.GetElementsByTagName("X509Certificate")[0].InnerText = Convert.ToBase64String(new byte[] { 0x30, 0x03, 0x02, 0x01, 0x01 });
            else
                doc.DocumentElement.RemoveChild(doc.DocumentElement.FirstChild);

            // All three changes must surface as a CryptographicException from the stream reader.
            Assert.Throws<CryptographicException>(() => SignaturedXmlUtils.ReadSignaturedXml<XmlElement>(ToStream(doc)));
        }

        [Fact]
        public void LicenseDefineXmlRoundTripsOrganizationAndYubiKeys()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                SimpleXmlOperator.WriteXml(path, new StandaloneLicenseDefine
                {
                    Organization = new OrganizationInfo { Id = "org-1", Name = "Example" },
                    LicenseCode = "CODE",
                    YubiKeyList = new List<YubiKeyInnerData> { new YubiKeyInnerData { Prefix = "ccccccbcgujh", PrivateId = new byte[] { 1, 2, 3, 4, 5, 0xAB }, AesKey = new byte[16] } },
                });

                // The read-back define is expected to expose the organization's ID and name as
                // OrganizationId and OrganizationName.
                var read = SimpleXmlOperator.ReadXml<StandaloneLicenseDefine>(path);
                Assert.Equal("org-1", read.OrganizationId);
                Assert.Equal("Example", read.OrganizationName);
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 0xAB }, read.YubiKeyList.Single().PrivateId);
                Assert.Equal(new byte[16], read.YubiKeyList.Single().AesKey);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void StreamIsCopiedToMemoryAndRewound()
        {
            // 20000 bytes, wrapping 0-255, so the copy spans many read calls; the BufferedStream
            // wrapper means the source is not itself a MemoryStream.
            var bytes = Enumerable.Range(0, 20000).Select(i => (byte)i).ToArray();
            using (var src = new BufferedStream(new MemoryStream(bytes)))
            using (var ms = StreamUtils.ConvertStreamToMemoryStream(src))
            {
                // The returned stream must already be rewound to position 0.
                Assert.Equal(0, ms.Position);
                Assert.Equal(bytes, ms.ToArray());
            }
        }

        [Fact]
        public void RegistryValuesAreWrittenReadAndDeleted()
        {
            const string key = @"SOFTWARE\NorteRelStandaloneCommonTests";
            try
            {
                RegistryUtils.SetDwordValue(key, "Enabled", 1);
                RegistryUtils.SetStringValueImpl(key, "Name", "value");
                Assert.Equal(1, RegistryUtils.GetDwordValue(key, "Enabled"));
                Assert.Equal("value", RegistryUtils.GetStringValueImpl(key, "Name"));

                RegistryUtils.DeleteValue(key, "Enabled");
                // A DWORD that no longer exists is expected to read as 0.
                Assert.Equal(0, RegistryUtils.GetDwordValue(key, "Enabled"));
            }
            finally
            {
                // Passing false means no exception if the key is already gone.
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
        }

        [Fact]
        public void DomainNamesComeFromTheCacheFileWhenNoDomainControllerAnswers()
        {
            var path = SettingDir + "DomainNameCache.xml";
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var define = new DomainNameCacheDefine();
            define.Init();
            // The reverse map is keyed by "corp" while the lookup below passes "CORP"; the test
            // expects the full name to be found anyway.
            define.NameChangeReverseMap.Add(new DomainNameCacheDefine.DomainNameCacheItem { Key = "corp", Value = "corp.example.test" });
            define.NameChangeMap.Add(new DomainNameCacheDefine.DomainNameCacheItem { Key = "corp.example.test", Value = "CORP" });
            SimpleXmlOperator.WriteXml(path, define);
            try
            {
                Assert.Equal("corp.example.test", DomainNameCacheUtils.GetDomainFullName("CORP"));
                Assert.Equal("CORP", DomainNameCacheUtils.GetDomainShortName("corp.example.test"));
                // A name absent from the cache must give null.
                Assert.Null(DomainNameCacheUtils.GetDomainFullName(System.Environment.MachineName));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void UuidCacheIsWrittenAndRead()
        {
            try
            {
                UuidCacheDefine.WriteUuid("4C4C4544-0000-1000-8000-000000000001");
                Assert.Equal("4C4C4544-0000-1000-8000-000000000001", UuidCacheDefine.ReadUuid());
            }
            finally
            {
                File.Delete(UuidCacheDefine.InternalSettingPath);
            }
        }

        /// <summary>
        /// Runs the action on a new thread and waits for it, so the attempt never comes from the
        /// test thread that created the first holder; Join also makes the result written there
        /// visible here.
        /// </summary>
        private static bool OnOtherThread(Func<bool> action)
        {
            bool result = false;
            var thread = new System.Threading.Thread(() => result = action());
            thread.Start();
            thread.Join();
            return result;
        }

        [Fact]
        public void MutexManagerExcludesAnotherHolderUntilDisposed()
        {
            // A fresh GUID per run keeps the name from meeting a holder left by another run.
            var name = @"Global\StandaloneCommonTests" + Guid.NewGuid().ToString("N");
            var first = new MutexManager(name);
            using (var second = new MutexManager(name, false))
            {
                // While first is alive, a 200 ms attempt by second must fail.
                Assert.False(OnOtherThread(() => second.Start(TimeSpan.FromMilliseconds(200))));
                first.Dispose();
                // After first is disposed, second must get it within 5 s; Finish is called on the
                // same thread that called Start.
                Assert.True(OnOtherThread(() => { var got = second.Start(TimeSpan.FromSeconds(5)); second.Finish(); return got; }));
            }
        }

        [Fact]
        public void ClientKeyIsKeptInTheMachineKeyContainer()
        {
            var data = new byte[] { 1, 2, 3 };
            var signature = ClientCertificateUtils.CryptoServiceProvider.SignData(data, CryptoConfig.MapNameToOID("SHA256"));
            // UseExistingKey opens the named machine container only if it already exists, so this
            // proves the key was stored there.
            using (var reopened = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = "StandaloneClientCertificate", Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey }))
            {
                Assert.Equal(2048, reopened.KeySize);
                // Verifying the earlier signature with the reopened container shows it holds the
                // same 2048-bit key pair.
                Assert.True(reopened.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), signature));
            }
        }

        [Fact]
        public void SourceAddressOfAnEstablishedConnectionIsFound()
        {
            // Port 0 lets the system pick a free port, read back on the next step.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    // Accepting the connection makes it established on both ends before the
                    // lookup.
                    using (listener.AcceptTcpClient())
                    {
                        Assert.Equal("127.0.0.1", NetworkUtils.GetSourceIpAddress("127.0.0.1", port));
                    }
                }
                // An address literal is expected back unchanged.
                Assert.Equal("127.0.0.1", NetworkUtils.ConvertHostToIp("127.0.0.1"));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void NetworkEndianAndHexHelpers()
        {
            // Values serialize most significant byte first: 0x01020304 gives 01 02 03 04.
            Assert.Equal(new byte[] { 0x01, 0x02, 0x03, 0x04 }, NetworkEndianUtils.Serialize(0x01020304));
            Assert.Equal((ushort)0xABCD, NetworkEndianUtils.ToUInt16(NetworkEndianUtils.Serialize((ushort)0xABCD)));
            // Lower-case hex parses, and output is upper case: "0aff" comes back as "0AFF".
            Assert.Equal("0AFF", HexUtils.BytesToString(HexUtils.StringToBytes("0aff")));
        }
    }
}
