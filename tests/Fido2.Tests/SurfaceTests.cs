/*
 * Exercises two parts of the FIDO2 library directly: a Noise NKpsk0 handshake run by hand between
 * two SimpleNoise instances, and the WebAuthn server connector registering a software key against
 * an HttpListener relying party on loopback. The handshake test drives both sides through the same
 * MixHash/MixKey sequence so their keys and running hashes stay in step, then checks a payload,
 * the handshake hash and the split transport ciphers. The connector test runs the listener on a
 * background task that answers exactly two requests, start then finish, and the connector has to
 * carry the session cookie from the first to the second.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Misaria.Norterel.Fido2.Data;
using Misaria.Norterel.Fido2.Network;
using Misaria.Norterel.Fido2.Network.Data;
using Misaria.Norterel.Fido2.Network.Noise;
using Misaria.Norterel.Fido2.Utils.Crypto;
using Misaria.Norterel.Fido2.Utils.Encoding;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto.Parameters;
using PeterO.Cbor;
using Xunit;

namespace Fido2.Tests
{
    // Library surface no program reaches.
    public class SurfaceTests
    {
        [Fact]
        public void NoiseNKpsk0HandshakeBetweenTwoParties()
        {
            // A fixed 32-byte pre-shared key; both sides must mix identical bytes, or every later
            // key and decryption differs.
            var psk = Enumerable.Repeat((byte)5, 32).ToArray();
            // The test holds both private halves, the responder's static key and the initiator's
            // ephemeral key, so each side's ECDH can be computed locally.
            var responderStatic = SoftKey.NewKey();
            var ephemeral = SoftKey.NewKey();
            // Public keys are encoded uncompressed on both sides, because the handshake hash
            // depends on the exact bytes mixed.
            Func<Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair, byte[]> pub = k => ((ECPublicKeyParameters)k.Public).Q.GetEncoded(false);
            // The private scalar as unsigned big-endian bytes, the form passed to
            // EcdhUtils.GetEcdh.
            Func<Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair, byte[]> priv = k => ((ECPrivateKeyParameters)k.Private).D.ToByteArrayUnsigned();

            var initiator = new SimpleNoise(HandshakePattern.NKpsk0);
            var responder = new SimpleNoise(HandshakePattern.NKpsk0);
            // The pre-message and first-message tokens are applied identically to both parties in
            // pattern order: responder static, psk, then the ephemeral, which a psk pattern also
            // mixes into the key.
            foreach (var n in new[] { initiator, responder })
            {
                n.MixHash(pub(responderStatic)); // <- s
                n.MixKeyAndHash(psk);            // psk
                n.MixHash(pub(ephemeral));       // -> e
                n.MixKey(pub(ephemeral));
            }
            // The es token: each side combines its own private key with the other's public key, so
            // both reach the same shared secret and the same cipher key.
            initiator.MixKey(EcdhUtils.GetEcdh(priv(ephemeral), pub(responderStatic)));  // es
            responder.MixKey(EcdhUtils.GetEcdh(priv(responderStatic), pub(ephemeral)));
            var payload = Encoding.UTF8.GetBytes("hello");
            // The round trip only works if keys and running hashes match; a mismatch anywhere
            // above makes DecryptAndHash fail.
            Assert.Equal(payload, responder.DecryptAndHash(initiator.EncryptAndHash(payload)));
            Assert.Equal(initiator.GetHandshakeHash(), responder.GetHandshakeHash());

            // Only the first cipher state of each split is kept, and the test relies on those two
            // sharing a key, which the decrypt below checks.
            var (send, _) = initiator.Split();
            var (receive, _) = responder.Split();
            // Empty associated data on both ends; any difference there would make decryption fail.
            var ct = send.EncryptWithAd(new byte[0], payload);
            Assert.Equal(payload, receive.DecryptWithAd(new byte[0], ct));
        }

        /// <summary>
        /// Registration requests go out as JSON holding only the user name, and the start response
        /// supplies just the challenge, which is put onto options from DeviceStackTests.RegParam.
        /// The finish request is the CBOR form of the register response. All authentication
        /// overrides throw, so only registration works.
        /// </summary>
        sealed class JsonConnector : WebAuthnServerConnector<PublicKeyCredentialUserEntity, string, string>
        {
            protected override string RequestContentType => "application/json";
            protected override byte[] SerializeStartRegisterRequest(PublicKeyCredentialUserEntity user) =>
                Encoding.UTF8.GetBytes(new JObject { ["name"] = user.Name }.ToString());
            protected override PublicKeyCredentialCreationOptions DeserializeStartRegisterResponse(PublicKeyCredentialUserEntity user, byte[] response)
            {
                var options = DeviceStackTests.RegParam().CreationOptions;
                // The challenge travels base64url-encoded inside JSON and is decoded back to
                // bytes; every other option comes from the fixed test parameters.
                options.Challenge = WebSafeBase64Converter.Decode((string)JObject.Parse(Encoding.UTF8.GetString(response))["challenge"]);
                return options;
            }
            protected override byte[] SerializeFinishRegisterRequest(PublicKeyCredentialUserEntity user, RegisterResponse regResp) => regResp.ToCbor().EncodeToBytes();
            protected override string DeserializeFinishRegisterResponse(PublicKeyCredentialUserEntity user, byte[] response) => Encoding.UTF8.GetString(response);
            protected override byte[] SerializeStartAuthenticateRequest(PublicKeyCredentialUserEntity user) => throw new NotSupportedException();
            protected override PublicKeyCredentialRequestOptions DeserializeStartAuthenticateResponse(PublicKeyCredentialUserEntity user, byte[] response) => throw new NotSupportedException();
            protected override byte[] SerializeFinishAuthenticateRequest(PublicKeyCredentialUserEntity user, AuthenticateResponse authResp) => throw new NotSupportedException();
            protected override string DeserializeFinishAuthenticateResponse(PublicKeyCredentialUserEntity user, byte[] response) => throw new NotSupportedException();
            /// <summary>
            /// The finish response is read as plain text, and only the exact string ok counts as
            /// completed.
            /// </summary>
            public override bool IsRegisterCompleted(string result) => result == "ok";
            public override bool IsAuthenticateCompleted(string result) => result == "ok";
        }

        // A relying party on loopback: start hands out a challenge and a session cookie; finish wants both back.
        static void Serve(HttpListener listener, string challenge)
        {
            // Exactly two requests are served before the method returns, which lets the test's
            // Wait end; a third request would get no answer.
            for (var i = 0; i < 2; i++)
            {
                var ctx = listener.GetContext();
                string answer;
                // Routing is by path suffix only, so anything not ending in start is handled as
                // finish.
                if (ctx.Request.Url.AbsolutePath.EndsWith("start"))
                {
                    ctx.Response.Headers.Add("Set-Cookie", "session=s1; Path=/");
                    answer = new JObject { ["challenge"] = challenge }.ToString();
                }
                else
                {
                    // The finish body is read as a CBOR map whose clientDataJSON is a byte string
                    // holding JSON; attestationObject only has to be present.
                    var body = CBORObject.Read(ctx.Request.InputStream);
                    var clientData = JObject.Parse(Encoding.UTF8.GetString(body["clientDataJSON"].GetByteString()));
                    // Answers ok only when the start cookie came back, the client data challenge
                    // equals the one issued and an attestation object exists; otherwise ng, which
                    // IsRegisterCompleted rejects.
                    answer = ctx.Request.Cookies["session"]?.Value == "s1" && (string)clientData["challenge"] == challenge
                        && body["attestationObject"] != null ? "ok" : "ng";
                }
                var bytes = Encoding.UTF8.GetBytes(answer);
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                // Closing the response sends it; without this the client would keep waiting.
                ctx.Response.Close();
            }
        }

        [Fact]
        public void ServerConnectorRegistersAgainstLoopbackServer()
        {
            // Binding to port 0 lets the OS choose a free port, which is released again so
            // HttpListener can take it.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var origin = $"http://127.0.0.1:{port}";
            // Bytes 1 to 32 base64url-encoded; the server compares the client data challenge with
            // this exact string.
            var challenge = WebSafeBase64Converter.Encode(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(origin + "/");
                listener.Start();
                // GetContext blocks, so the server loop runs on a thread-pool task while the
                // connector calls it from this thread.
                var server = Task.Run(() => Serve(listener, challenge));
                // The connector is given an empty WebProxy, with no proxy address set.
                var connector = new JsonConnector
                {
                    ServerSetting = new WebAuthnServerSetting { Origin = origin, StartRegisterPath = "start", FinishRegisterPath = "finish", Proxy = new WebProxy() },
                };
                var user = new PublicKeyCredentialUserEntity { Id = Encoding.UTF8.GetBytes("alice"), Name = "alice" };
                var regParam = connector.StartRegister(user);
                // The AppId is expected to be the origin's host alone, without scheme or port.
                Assert.Equal("127.0.0.1", regParam.AppId);

                RegisterResponse reg;
                // A software authenticator with a PIN, wrapped by DeviceStackTests.Manager;
                // Register must be given the same PIN.
                using (var manager = DeviceStackTests.Manager(new SoftKey("soft-web", pin: "1234")))
                    reg = manager.Register(regParam, new PinParameter { Pin = "1234" });
                Assert.True(connector.IsRegisterCompleted(connector.FinishRegister(user, reg)));
                // Waits at most five seconds for the server loop to finish its two requests.
                server.Wait(5000);
            }
        }
    }
}
