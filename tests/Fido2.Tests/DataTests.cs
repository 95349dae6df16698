/*
 * Checks the data types on both ends of a registration and the ES256 signature check. The first
 * test registers a credential with the software key through the device stack. It then re-decodes
 * the attestation object and the public key from their CBOR bytes, the way a receiving service and
 * a credential store would see them. The second test signs a fixed message with a fresh P-256 key
 * and asks EccKey.VerifySignature to judge three variants.
 */
using System.Linq;
using System.Text;
using Misaria.Norterel.Fido2.Data;
using Misaria.Norterel.Fido2.Network.Data;
using Org.BouncyCastle.Crypto.Parameters;
using PeterO.Cbor;
using Xunit;

namespace Fido2.Tests
{
    // What the device stack returns decodes; a stored key keeps its algorithm; the ES256 check.
    public class DataTests
    {
        [Fact]
        public void AttestationFromDeviceDecodesAndKeyRoundTripsWithAlgorithm()
        {
            RegisterResponse reg;
            using (var manager = DeviceStackTests.Manager(new SoftKey("soft-data", pin: "1234")))
                reg = manager.Register(DeviceStackTests.RegParam(), new PinParameter { Pin = "1234" });

            // As the service receives it: the attestation object's bytes, decoded again.
            var att = AttestationObject.FromCbor(CBORObject.DecodeFromBytes(reg.AttestationObject.ToCbor().EncodeToBytes()));
            // The authenticator data is encoded and decoded once more on its own, so the asserts
            // below read parsed bytes rather than the objects Register built.
            var authData = AuthenticatorData.Decode(att.AuthenticatorData.Encode());
            Assert.Equal("packed", att.Format);
            // The software key hashes the RP ID with SHA-256, so the decoded hash must equal
            // SHA-256 of "localhost" from RegParam.
            Assert.Equal(SoftKey.Sha256(Encoding.UTF8.GetBytes("localhost")), authData.RpIdHash);
            Assert.True(authData.UserIsPresent && authData.UserIsVerified);
            Assert.True(CBORObject.DecodeFromBytes(authData.Extensions)["hmac-secret"].IsTrue);

            // As the credential store keeps it: the key's CBOR, read back.
            var key = CredentialPublicKey.FromCbor(CBORObject.DecodeFromBytes(authData.AttestationData.PublicKey.ToCbor().EncodeToBytes()));
            var ecc = Assert.IsType<EccKey>(key);
            Assert.Equal(Algorithm.ES256, ecc.Algorithm);
            // The X coordinate read back matches the one in the original response, showing the key
            // survived the CBOR round trip.
            Assert.Equal(((EccKey)reg.AttestationObject.AuthenticatorData.AttestationData.PublicKey).X, ecc.X);
        }

        [Theory]
        [InlineData(false, false, true)]
        [InlineData(true, false, false)]
        [InlineData(false, true, false)]
        public void VerifySignatureAcceptsOnlyTheSignedMessage(bool changeMessage, bool otherKey, bool expected)
        {
            var pair = SoftKey.NewKey();
            var message = Encoding.UTF8.GetBytes("authenticator data || client data hash");
            var signature = SoftKey.Sign((ECPrivateKeyParameters)pair.Private, message);
            var cose = SoftKey.CoseKey((ECPublicKeyParameters)(otherKey ? SoftKey.NewKey() : pair).Public, -7);
            var key = (EccKey)CredentialPublicKey.FromCbor(cose);
            // Flipping the lowest bit of the first byte is enough to fail the check. The three
            // rows expect true for the untouched message with the matching key, and false for a
            // changed message or another key.
            if (changeMessage) message[0] ^= 1;
            Assert.Equal(expected, key.VerifySignature(message, signature));
        }
    }
}
