// Test helper: a software FIDO2 security key behind HidSharp's HidDevice/HidStream. It answers CTAPHID framing
// (INIT, CBOR, CANCEL, MSG) and CTAP2 (getInfo, makeCredential, getAssertion with hmac-secret, clientPIN v1), or as a
// U2F-only key the register/authenticate APDUs, with real P-256 keys (BouncyCastle), so everything above the raw
// reports is the library's own code.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using HidSharp;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using PeterO.Cbor;

namespace Fido2.Tests
{
    /// <summary>
    /// Plays a HID device for HidSharp. Write feeds each output report into OnReport, which
    /// assembles a CTAPHID request and queues reply frames for Read to hand back. Keys,
    /// credentials, the PIN and counters live on the instance, so tests can inspect them after a
    /// call.
    /// </summary>
    public sealed class SoftKey : HidDevice
    {
        /// <summary>
        /// P-256 parameters shared by every key this class generates, including the key agreement
        /// pair.
        /// </summary>
        public static readonly X9ECParameters Curve = NistNamedCurves.GetByName("P-256");
        static readonly ECDomainParameters Domain = new ECDomainParameters(Curve.Curve, Curve.G, Curve.N, Curve.H);
        static readonly SecureRandom Rng = new SecureRandom();

        readonly string path;
        /// <summary>
        /// Reply frames waiting for Read, each a full 65-byte report: OnReport adds them and
        /// Stream.Read takes them.
        /// </summary>
        readonly BlockingCollection<byte[]> replies = new BlockingCollection<byte[]>();
        /// <summary>
        /// Payload of the request being assembled, together with its command and declared length;
        /// it is cleared on each init frame.
        /// </summary>
        readonly List<byte> pending = new List<byte>();
        /// <summary>
        /// nextCid is handed out and incremented on each INIT, so each INIT gets a new channel ID.
        /// </summary>
        int pendingCmd, pendingLen, nextCid = 0x01020304;

        public string Pin;
        /// <summary>
        /// A correct PIN resets the count to 8, and each wrong one lowers it by one.
        /// </summary>
        public int PinRetries = 8;
        /// <summary>
        /// One counter is shared by U2F authentication, makeCredential and getAssertion. Each
        /// pre-increments it, so the first signature carries 1.
        /// </summary>
        public uint SignCount;
        /// <summary>
        /// Stays null until getPinToken succeeds, and CheckPinAuth refuses any PIN auth while it is
        /// null.
        /// </summary>
        byte[] pinToken;
        /// <summary>
        /// Key agreement pair for PIN protocol 1. It is replaced after a wrong PIN, so the platform
        /// has to fetch the new public key.
        /// </summary>
        AsymmetricCipherKeyPair keyAgreement = NewKey();
        /// <summary>
        /// Keyed by the Base64 of the credential ID or U2F key handle. CredRandom is the
        /// hmac-secret seed and is null for U2F registrations.
        /// </summary>
        public readonly Dictionary<string, (byte[] RpIdHash, ECPrivateKeyParameters Key, byte[] CredRandom)> Credentials =
            new Dictionary<string, (byte[], ECPrivateKeyParameters, byte[])>();

        readonly bool u2fOnly, uvBlocked;

        // uvBlocked: a CTAP 2.1 key with built-in user verification that reports it as blocked.
        public SoftKey(string path, string pin = null, bool u2fOnly = false, bool uvBlocked = false) { this.path = path; Pin = pin; this.u2fOnly = u2fOnly; this.uvBlocked = uvBlocked; }

        public override string DevicePath => path;
        public override int ProductID => 0x0001;
        public override int VendorID => 0x1209;
        public override int ReleaseNumberBcd => 0x0100;
        /// <summary>
        /// 65 bytes: one report ID byte plus a 64-byte CTAPHID packet.
        /// </summary>
        public override int GetMaxInputReportLength() => 65;
        public override int GetMaxOutputReportLength() => 65;
        public override int GetMaxFeatureReportLength() => 0;
        public override string GetFileSystemName() => path;
        public override string GetFriendlyName() => "Soft FIDO2 key";
        public override string GetProductName(GetStringFlags flags) => "Soft FIDO2 key";
        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig) => new Stream(this);

        sealed class Stream : HidStream
        {
            readonly SoftKey key;
            /// <summary>
            /// Reads wait up to 5000 ms for a queued reply.
            /// </summary>
            public Stream(SoftKey key) : base(key) { this.key = key; ReadTimeout = WriteTimeout = 5000; }
            public override int ReadTimeout { get; set; }
            public override int WriteTimeout { get; set; }
            public override void GetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override void SetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            /// <summary>
            /// The report is handled synchronously inside Write, so the reply frames are queued
            /// before Write returns.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count) => key.OnReport(buffer.Skip(offset).Take(count).ToArray());
            public override int Read(byte[] buffer, int offset, int count)
            {
                // Waits ReadTimeout ms for a frame and throws TimeoutException if none arrives,
                // for example after CANCEL, which queues no reply.
                if (!key.replies.TryTake(out var report, ReadTimeout)) throw new TimeoutException();
                // A buffer shorter than 65 bytes gets only the first count bytes of the frame.
                Array.Copy(report, 0, buffer, offset, Math.Min(count, report.Length));
                return Math.Min(count, report.Length);
            }
        }

        // One request arrives as an init frame [id][cid 4][cmd][len 2][57 bytes] and continuations [id][cid 4][seq][59 bytes].
        void OnReport(byte[] r)
        {
            lock (pending)
            {
                // r[0] is the report ID. The high bit of r[5] marks an init frame, whose payload
                // length sits in r[6] and r[7].
                if ((r[5] & 0x80) != 0)
                {
                    pendingCmd = r[5]; pendingLen = (r[6] << 8) | r[7]; pending.Clear();
                    // Example: a 100-byte request takes 57 bytes here. The first continuation then
                    // adds min(59, 100 - 57) = 43, and the request is complete.
                    pending.AddRange(r.Skip(8).Take(Math.Min(57, pendingLen)));
                }
                else pending.AddRange(r.Skip(6).Take(Math.Min(59, pendingLen - pending.Count)));
                // Nothing is replied until the declared length is reached; the next frame
                // continues the same request.
                if (pending.Count < pendingLen) return;
                // The reply goes to the channel ID of the frame that completed the request.
                var cid = r.Skip(1).Take(4).ToArray();
                var data = pending.ToArray();
                switch (pendingCmd)
                {
                    case 0x86: // INIT: nonce, new CID, protocol 2, version 1.0.0, capabilities (CBOR unless U2F only)
                        Reply(cid, 0x86, data.Take(8).Concat(BE(nextCid++)).Concat(new byte[] { 2, 1, 0, 0, (byte)(u2fOnly ? 0 : 0x04) }).ToArray());
                        break;
                    case 0x90: Reply(cid, 0x90, HandleCbor(data)); break;
                    case 0x83: Reply(cid, 0x83, HandleApdu(data)); break;
                    case 0x91: break; // CANCEL: no reply
                    // Unknown commands get an error frame (0xBF) with one byte of payload.
                    default: Reply(cid, 0xBF, new byte[] { 0x01 }); break;
                }
            }
        }

        /// <summary>
        /// Splits data into 65-byte reports. The first holds report ID 0, the CID, the command, the
        /// 16-bit length and up to 57 bytes; each later one holds the CID, a sequence number from 0
        /// and up to 59 bytes. A 100-byte reply gives two frames, the second with 43 bytes plus
        /// zero padding. An empty reply still yields one frame, since the loop runs at least once.
        /// </summary>
        void Reply(byte[] cid, byte cmd, byte[] data)
        {
            int index = 0, seq = 0;
            do
            {
                var head = index == 0 ? new byte[] { 0 }.Concat(cid).Concat(new[] { cmd, (byte)(data.Length >> 8), (byte)data.Length })
                                      : new byte[] { 0 }.Concat(cid).Concat(new[] { (byte)seq++ });
                var take = index == 0 ? 57 : 59;
                var frame = head.Concat(data.Skip(index).Take(take)).ToList();
                while (frame.Count < 65) frame.Add(0);
                replies.Add(frame.ToArray());
                index += take;
            } while (index < data.Length);
        }

        /// <summary>
        /// Carries a CTAP status byte out of the handlers to HandleCbor.
        /// </summary>
        sealed class CtapError : Exception { public readonly byte Code; public CtapError(int code) { Code = (byte)code; } }

        byte[] HandleCbor(byte[] req)
        {
            // Byte 0 is the CTAP2 command, and any remaining bytes are its CBOR parameter map.
            var p = req.Length > 1 ? CBORObject.DecodeFromBytes(req.Skip(1).ToArray()) : null;
            try
            {
                CBORObject res;
                switch (req[0])
                {
                    case 0x04: res = GetInfo(); break;
                    case 0x01: res = MakeCredential(p); break;
                    case 0x02: res = GetAssertion(p); break;
                    case 0x06: res = ClientPin(p); break;
                    default: throw new CtapError(0x01);
                }
                // Success is status 0 followed by the encoded map. A handler returning null, as
                // setPin does, gives the bare status byte.
                return new byte[] { 0 }.Concat(res?.EncodeToBytes() ?? new byte[0]).ToArray();
            }
            catch (CtapError e) { return new[] { e.Code }; }
        }

        // U2F: [cla][ins][p1][p2][0][len 2][challenge 32][application 32]([handle length][handle]), status word at the end.
        byte[] HandleApdu(byte[] apdu)
        {
            // The data length comes from the extended-length bytes 5 and 6, and the data starts at
            // byte 7.
            var data = apdu.Skip(7).Take((apdu[5] << 8) | apdu[6]).ToArray();
            var challenge = data.Take(32).ToArray();
            var app = data.Skip(32).Take(32).ToArray();
            var ok = new byte[] { 0x90, 0x00 };
            if (apdu[1] == 0x01)
            {
                // Register (INS 1) stores a new key under a random 32-byte handle, keyed to the
                // application hash, with no hmac-secret seed.
                var pair = NewKey();
                var handle = Random(32);
                var pub = ((ECPublicKeyParameters)pair.Public).Q.GetEncoded(false);
                Credentials[Convert.ToBase64String(handle)] = (app, (ECPrivateKeyParameters)pair.Private, null);
                // A fresh self-signed attestation certificate is made per registration, valid from
                // one day ago to one year ahead.
                var attestation = NewKey();
                var certGen = new X509V3CertificateGenerator();
                certGen.SetSerialNumber(BigInteger.One);
                certGen.SetIssuerDN(new X509Name("CN=Soft U2F"));
                certGen.SetSubjectDN(new X509Name("CN=Soft U2F"));
                certGen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
                certGen.SetNotAfter(DateTime.UtcNow.AddYears(1));
                certGen.SetPublicKey(attestation.Public);
                var cert = certGen.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", attestation.Private)).GetEncoded();
                // The attestation signature covers 0, the application hash, the challenge, the
                // handle and the 65-byte uncompressed public key, in that order.
                var sig = Sign((ECPrivateKeyParameters)attestation.Private, new byte[] { 0 }.Concat(app).Concat(challenge).Concat(handle).Concat(pub).ToArray());
                // Response layout: 5, public key, handle length, handle, certificate, signature,
                // then the status word.
                return new byte[] { 5 }.Concat(pub).Concat(new[] { (byte)handle.Length }).Concat(handle).Concat(cert).Concat(sig).Concat(ok).ToArray();
            }
            if (apdu[1] == 0x02)
            {
                // The handle length is the byte right after the challenge and the application
                // hash, and the handle follows it.
                var handle = data.Skip(65).Take(data[64]).ToArray();
                // A handle this key never issued, or issued for another application hash, is
                // refused with 6A80.
                if (!Credentials.TryGetValue(Convert.ToBase64String(handle), out var c) || !c.RpIdHash.SequenceEqual(app)) return new byte[] { 0x6A, 0x80 };
                if (apdu[2] == 0x07) return new byte[] { 0x69, 0x85 }; // check-only: the handle is known
                // Signed data: application hash, user-presence byte 1, the 4-byte counter, then
                // the challenge.
                var counter = BE((int)++SignCount);
                var sig = Sign(c.Key, app.Concat(new byte[] { 1 }).Concat(counter).Concat(challenge).ToArray());
                return new byte[] { 1 }.Concat(counter).Concat(sig).Concat(ok).ToArray();
            }
            // Any other instruction gets 6D00.
            return new byte[] { 0x6D, 0x00 };
        }

        /// <summary>
        /// Versions include U2F_V2 only when uvBlocked is false. clientPin reflects whether a PIN
        /// is set when the call is made. uv and pinUvAuthToken are true only for a uvBlocked key,
        /// and PIN protocol 1 is the one offered.
        /// </summary>
        CBORObject GetInfo() => CBORObject.NewMap()
            .Add(1, uvBlocked ? CBORObject.NewArray().Add("FIDO_2_0").Add("FIDO_2_1") : CBORObject.NewArray().Add("U2F_V2").Add("FIDO_2_0"))
            .Add(2, CBORObject.NewArray().Add("hmac-secret"))
            .Add(3, new byte[16])
            .Add(4, CBORObject.NewMap().Add("rk", true).Add("up", true).Add("plat", false).Add("clientPin", Pin != null)
                .Add("uv", uvBlocked).Add("pinUvAuthToken", uvBlocked))
            .Add(5, 1200)
            .Add(6, CBORObject.NewArray().Add(1));

        // pinAuth = HMAC(pinToken, clientDataHash)[0..16]; an empty one is the "touch to select" probe.
        bool CheckPinAuth(CBORObject pinAuth, byte[] cdh)
        {
            // A missing pinAuth passes only when no PIN is set, and the false result leaves the UV
            // flag out of the response.
            if (pinAuth == null)
            {
                if (Pin != null) throw new CtapError(0x36);
                return false;
            }
            var pa = pinAuth.GetByteString();
            // The empty-string probe gets one status when no PIN is set and another when one is.
            if (pa.Length == 0) throw new CtapError(Pin == null ? 0x35 : 0x31);
            // Fails when no token has been issued yet, or when the first 16 bytes of HMAC-SHA-256
            // over the client data hash differ.
            if (pinToken == null || !Hmac(pinToken, cdh).Take(16).SequenceEqual(pa)) throw new CtapError(0x33);
            return true;
        }

        CBORObject MakeCredential(CBORObject p)
        {
            // Map keys read: 1 client data hash, 2 RP entity, 5 exclude list, 6 extensions, 8
            // pinAuth.
            var cdh = p[1].GetByteString();
            var rpIdHash = Sha256(Encoding.UTF8.GetBytes(p[2]["id"].AsString()));
            // The PIN check runs before the exclude list, so a bad PIN is reported even for an
            // excluded credential.
            var uv = CheckPinAuth(p[8], cdh);
            // Any exclude-list ID already stored for this RP hash refuses the registration.
            if (p[5] != null && p[5].Values.Any(d => Credentials.TryGetValue(Convert.ToBase64String(d["id"].GetByteString()), out var c) && c.RpIdHash.SequenceEqual(rpIdHash)))
                throw new CtapError(0x19);
            var pair = NewKey();
            var id = Random(32);
            // Each credential gets a new random 32-byte hmac-secret seed, which GetAssertion uses
            // later.
            Credentials[Convert.ToBase64String(id)] = (rpIdHash, (ECPrivateKeyParameters)pair.Private, Random(32));
            var hmac = p[6]?["hmac-secret"]?.IsTrue == true;
            // Layout: RP hash, flags, 4-byte counter, 16 zero AAGUID bytes, 2-byte ID length, ID,
            // COSE key, extensions. Flags start at 0x41 (user present and attested data), add 0x04
            // with UV and 0x80 with extensions. With a PIN and hmac-secret they come to 0xC5.
            var authData = rpIdHash.Concat(new[] { (byte)(0x41 | (uv ? 0x04 : 0) | (hmac ? 0x80 : 0)) }).Concat(BE((int)++SignCount))
                .Concat(new byte[16]).Concat(new byte[] { 0, (byte)id.Length }).Concat(id)
                .Concat(CoseKey((ECPublicKeyParameters)pair.Public, -7).EncodeToBytes())
                .Concat(hmac ? CBORObject.NewMap().Add("hmac-secret", true).EncodeToBytes() : new byte[0]).ToArray();
            // Packed self attestation: the statement signs authData followed by the client data
            // hash with the credential's own key, and carries no certificate.
            var stmt = CBORObject.NewMap().Add("alg", -7).Add("sig", Sign((ECPrivateKeyParameters)pair.Private, authData.Concat(cdh).ToArray()));
            return CBORObject.NewMap().Add(1, "packed").Add(2, authData).Add(3, stmt);
        }

        CBORObject GetAssertion(CBORObject p)
        {
            // Map keys read: 1 RP ID, 2 client data hash, 3 allow list, 4 extensions, 5 options, 6
            // pinAuth.
            var rpIdHash = Sha256(Encoding.UTF8.GetBytes(p[1].AsString()));
            var cdh = p[2].GetByteString();
            // The PIN check comes first, so a wrong PIN fails before the allow list is looked at.
            var uv = CheckPinAuth(p[6], cdh);
            // Without an allow list no credential can match, so the call ends with the
            // no-credentials status.
            var allow = p[3]?.Values.Select(d => d["id"].GetByteString()).ToList() ?? new List<byte[]>();
            // The first allow-list ID that this key stored for the same RP hash is used.
            var id = allow.FirstOrDefault(x => Credentials.TryGetValue(Convert.ToBase64String(x), out var c) && c.RpIdHash.SequenceEqual(rpIdHash));
            if (id == null) throw new CtapError(0x2E);
            var cred = Credentials[Convert.ToBase64String(id)];
            // User presence is assumed unless the options set "up" to false.
            var up = p[5]?["up"] == null || p[5]["up"].IsTrue;
            byte[] ext = new byte[0];
            // hmac-secret input keys: 1 the platform's key agreement key, 2 the encrypted salt, 3
            // the salt's 16-byte authentication.
            var hs = p[4]?["hmac-secret"];
            if (hs != null)
            {
                var shared = SharedSecret(hs[1]);
                var saltEnc = hs[2].GetByteString();
                if (!Hmac(shared, saltEnc).Take(16).SequenceEqual(hs[3].GetByteString())) throw new CtapError(0xE0);
                var salt = Aes(shared, saltEnc, false);
                // A 32-byte salt gives one 32-byte output and a 64-byte salt gives two. Each is
                // HMAC-SHA-256 keyed with the credential's CredRandom, and the result is encrypted
                // back with the shared secret.
                var output = Hmac(cred.CredRandom, salt.Take(32).ToArray()).Concat(salt.Length > 32 ? Hmac(cred.CredRandom, salt.Skip(32).ToArray()) : new byte[0]).ToArray();
                ext = CBORObject.NewMap().Add("hmac-secret", Aes(shared, output, true)).EncodeToBytes();
            }
            // These flags are 0x01 for presence, 0x04 for UV and 0x80 for extensions, with no
            // attested-data bit.
            var authData = rpIdHash.Concat(new[] { (byte)((up ? 0x01 : 0) | (uv ? 0x04 : 0) | (ext.Length > 0 ? 0x80 : 0)) })
                .Concat(BE((int)++SignCount)).Concat(ext).ToArray();
            var res = CBORObject.NewMap().Add(2, authData).Add(3, Sign(cred.Key, authData.Concat(cdh).ToArray()));
            // CTAP2 lets the authenticator leave out the credential when the allow list has one entry.
            if (allow.Count != 1) res.Add(1, CBORObject.NewMap().Add("type", "public-key").Add("id", id));
            return res;
        }

        CBORObject ClientPin(CBORObject p)
        {
            // p[2] is the subcommand: 1 returns the retry count, and 2 returns the key agreement
            // public key as a COSE key with algorithm -25.
            switch (p[2].AsInt32Value())
            {
                case 1: return CBORObject.NewMap().Add(3, PinRetries);
                case 2: return CBORObject.NewMap().Add(1, CoseKey((ECPublicKeyParameters)keyAgreement.Public, -25));
                case 3: // setPin
                    {
                        if (Pin != null) throw new CtapError(0x30);
                        // p[3] is the platform key, p[4] the pinAuth over the encrypted new PIN,
                        // and p[5] the encrypted, zero-padded new PIN.
                        var shared = SharedSecret(p[3]);
                        var newPinEnc = p[5].GetByteString();
                        if (!Hmac(shared, newPinEnc).Take(16).SequenceEqual(p[4].GetByteString())) throw new CtapError(0x33);
                        // The decrypted block is cut at its first zero byte, and a result of fewer
                        // than 4 characters is refused.
                        var pin = Encoding.UTF8.GetString(Aes(shared, newPinEnc, false).TakeWhile(b => b != 0).ToArray());
                        if (pin.Length < 4) throw new CtapError(0x37);
                        Pin = pin;
                        return null;
                    }
                case 5: // getPinToken
                    {
                        // Checks run in order: PIN not set, then already blocked, then the hash
                        // comparison.
                        if (Pin == null) throw new CtapError(0x35);
                        if (PinRetries == 0) throw new CtapError(0x32);
                        var shared = SharedSecret(p[3]);
                        // p[6] is the encrypted PIN hash, which must equal the first 16 bytes of
                        // SHA-256 of the stored PIN.
                        if (!Aes(shared, p[6].GetByteString(), false).SequenceEqual(Sha256(Encoding.UTF8.GetBytes(Pin)).Take(16)))
                        {
                            keyAgreement = NewKey();
                            // With 1 try left, the count reaches 0 and the blocked status is
                            // thrown; otherwise the invalid-PIN status is thrown.
                            throw new CtapError(--PinRetries == 0 ? 0x32 : 0x31);
                        }
                        PinRetries = 8;
                        pinToken = Random(32);
                        // The 32-byte token goes back encrypted under the shared secret, and
                        // CheckPinAuth later keys its HMAC with it.
                        return CBORObject.NewMap().Add(2, Aes(shared, pinToken, true));
                    }
                case 6 when uvBlocked: throw new CtapError(0x3C); // getPinUvAuthTokenUsingUvWithPermissions: UV blocked
                default: throw new CtapError(0x02);
            }
        }

        /// <summary>
        /// A fresh P-256 pair from the shared random source, used for credentials, attestation, key
        /// agreement and by the tests.
        /// </summary>
        public static AsymmetricCipherKeyPair NewKey()
        {
            var gen = new ECKeyPairGenerator();
            gen.Init(new ECKeyGenerationParameters(Domain, Rng));
            return gen.GenerateKeyPair();
        }

        /// <summary>
        /// COSE EC2 key: kty 2, the given alg, curve 1, then affine X and Y. This file passes -7
        /// for credentials and -25 for key agreement.
        /// </summary>
        public static CBORObject CoseKey(ECPublicKeyParameters pub, int alg)
        {
            var q = pub.Q.Normalize();
            return CBORObject.NewMap().Add(1, 2).Add(3, alg).Add(-1, 1)
                .Add(-2, q.AffineXCoord.GetEncoded()).Add(-3, q.AffineYCoord.GetEncoded());
        }

        // PIN protocol 1: SHA-256 of the shared point's X coordinate.
        byte[] SharedSecret(CBORObject platformKey)
        {
            // The platform key's X and Y, under COSE labels -2 and -3, are read as unsigned
            // big-endian integers.
            var point = Curve.Curve.CreatePoint(new BigInteger(1, platformKey[-2].GetByteString()), new BigInteger(1, platformKey[-3].GetByteString()));
            return Sha256(point.Multiply(((ECPrivateKeyParameters)keyAgreement.Private).D).Normalize().AffineXCoord.GetEncoded());
        }

        public static byte[] Sign(ECPrivateKeyParameters key, byte[] data)
        {
            // Produces an ECDSA signature over SHA-256 of the data, in BouncyCastle's DER
            // encoding.
            var signer = SignerUtilities.GetSigner("SHA-256withECDSA");
            signer.Init(true, key);
            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }

        static byte[] Aes(byte[] key, byte[] data, bool encrypt)
        {
            using (var aes = System.Security.Cryptography.Aes.Create())
            {
                // With a zero IV and no padding, data must be a multiple of 16 bytes, as PIN
                // hashes, padded PINs, tokens and salts are here.
                aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.None; aes.Key = key; aes.IV = new byte[16];
                var t = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor();
                return t.TransformFinalBlock(data, 0, data.Length);
            }
        }

        public static byte[] Hmac(byte[] key, byte[] data) { using (var h = new HMACSHA256(key)) return h.ComputeHash(data); }
        public static byte[] Sha256(byte[] data) { using (var s = SHA256.Create()) return s.ComputeHash(data); }
        static byte[] Random(int n) { var b = new byte[n]; Rng.NextBytes(b); return b; }
        /// <summary>
        /// Big-endian: 258 becomes 00 00 01 02.
        /// </summary>
        static byte[] BE(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
    }
}
