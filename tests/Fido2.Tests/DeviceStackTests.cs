/*
 * Drives registration, authentication, PIN handling and the U2F fallback through the library's HID
 * device manager, with a SoftKey as the only device. Manager builds the manager and plugs the key
 * in through KeyList, an in-memory enumerator. RegParam and AuthParam build options for the RP
 * "localhost", which each test adjusts before calling Register or Authenticate. Results are then
 * checked against the key's own state: its stored credentials, its PIN and its retry counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HidSharp;
using Misaria.Norterel.Fido2;
using Misaria.Norterel.Fido2.Data;
using Misaria.Norterel.Fido2.Device;
using Misaria.Norterel.Fido2.Device.Hid;
using Misaria.Norterel.Fido2.Extensions.Modules;
using Misaria.Norterel.Fido2.Network;
using Misaria.Norterel.Fido2.Network.Data;
using Xunit;

namespace Fido2.Tests
{
    // HidUsbDeviceManager -> HidUsbDevice -> Ctap2Commander/PinV1Commander against the software key.
    public class DeviceStackTests
    {
        const string RpId = "localhost";

        /// <summary>
        /// KeyList also serves as the PIN-setting provider: whatever is asked, it supplies "4321"
        /// as the new PIN and no old PIN.
        /// </summary>
        sealed class KeyList : IFido2DeviceEnumerator<PublicKeyCredentialUserEntity>, IPinSettingParameterProvider
        {
            readonly List<IFido2Device<PublicKeyCredentialUserEntity>> devices = new List<IFido2Device<PublicKeyCredentialUserEntity>>();
            public string DeviceEnumeratorId => "soft";
            public event EventHandler CurrentDeviceChanged;
            /// <summary>
            /// Returns a copy, so callers cannot change the enumerator's own list.
            /// </summary>
            public List<IFido2Device<PublicKeyCredentialUserEntity>> GetCurrentDeviceList() => devices.ToList();
            public void Plug(HidDevice key)
            {
                // Each plugged key becomes a HidUsbDevice with 0 as its first argument, and the
                // change event tells listeners that the device list grew.
                devices.Add(new HidUsbDevice<PublicKeyCredentialUserEntity>(0, key));
                CurrentDeviceChanged?.Invoke(this, EventArgs.Empty);
            }
            public PinSettingParameter GetPinSettingParameter(bool needOldPin) => new PinSettingParameter { NewPin = "4321" };
        }

        internal static HidUsbDeviceManager<PublicKeyCredentialUserEntity> Manager(SoftKey key)
        {
            // The key is plugged after AddDeviceEnumerator, so CurrentDeviceChanged is raised once
            // the enumerator is already registered with the manager.
            var manager = new HidUsbDeviceManager<PublicKeyCredentialUserEntity> { WaitsIfNoDevice = true, DeviceTimeout = TimeSpan.FromSeconds(30) };
            var list = new KeyList();
            manager.AddDeviceEnumerator(list);
            list.Plug(key);
            return manager;
        }

        /// <summary>
        /// Registration options use a 32-byte challenge of 7s, allow only ES256, prefer UV and
        /// request hmac-secret. A key with a PIN therefore registers with user verification and an
        /// hmac-secret credential.
        /// </summary>
        internal static RegisterParameter RegParam() => new RegisterParameter
        {
            AppId = RpId,
            Origin = "https://" + RpId,
            ClientDataGenerator = new WebAuthnClientDataGenerators(),
            CreationOptions = new PublicKeyCredentialCreationOptions
            {
                Rp = new PublicKeyCredentialRpEntity { Id = RpId, Name = "Test" },
                User = new PublicKeyCredentialUserEntity { Id = Encoding.UTF8.GetBytes("alice"), Name = "alice", DisplayName = "Alice" },
                Challenge = Enumerable.Repeat((byte)7, 32).ToArray(),
                PubKeyCredParams = new[] { new PublicKeyCredentialParameters { Algorithm = Algorithm.ES256, Type = PublicKeyCredentialType.PublicKey } },
                Timeout = 30000,
                AuthenticatorSelection = new AuthenticatorSelectionCriteria { UserVerification = UserVerificationRequirement.Preferred },
                Extensions = new Dictionary<string, object> { { "hmac-secret", true } },
            },
        };

        /// <summary>
        /// Assertion options allow exactly one credential, require UV and carry an hmac-secret
        /// salt. With a single allowed entry, SoftKey leaves the credential out of its reply, so
        /// this path covers that case too.
        /// </summary>
        static AuthenticateParameter AuthParam(byte[] credentialId, byte[] salt) => new AuthenticateParameter
        {
            AppId = RpId,
            Origin = "https://" + RpId,
            ClientDataGenerator = new WebAuthnClientDataGenerators(),
            RequestOptions = new PublicKeyCredentialRequestOptions
            {
                RpId = RpId,
                Challenge = Enumerable.Repeat((byte)9, 32).ToArray(),
                Timeout = 30000,
                UserVerification = UserVerificationRequirement.Required,
                AllowCredentials = new[] { new PublicKeyCredentialDescriptor { Id = credentialId, Type = PublicKeyCredentialType.PublicKey, Transports = new[] { AuthenticatorTransport.Usb } } },
                Extensions = new Dictionary<string, object> { { "hmac-secret", new HmacSecretAuthRequestModel(salt) } },
            },
        };

        static PinParameter Pin(string pin) => new PinParameter { Pin = pin };

        [Fact]
        public void RegisterThenAuthenticateWithPinAndHmacSecret()
        {
            var key = new SoftKey("soft-1", pin: "1234");
            using (var manager = Manager(key))
            {
                var reg = manager.Register(RegParam(), Pin("1234"));
                var authData = reg.AttestationObject.AuthenticatorData;
                // The device key is the SoftKey path "soft-1" with a "hid_" prefix.
                Assert.Equal("hid_soft-1", reg.DeviceKey);
                Assert.True(authData.UserIsVerified);
                Assert.Equal(true, reg.ExtensionResponse["hmac-secret"]);
                var credentialId = authData.AttestationData.CredentialId;
                var publicKey = authData.AttestationData.PublicKey;

                var salt = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
                var auth = manager.Authenticate(AuthParam(credentialId, salt), Pin("1234"));
                var assertion = auth.AssertionResponse;
                Assert.True(assertion.AuthenticatorData.UserIsPresent && assertion.AuthenticatorData.UserIsVerified);
                // The signed bytes are the authenticator data followed by SHA-256 of the client
                // data JSON, matching what SoftKey signs as authData followed by the client data
                // hash.
                var signed = assertion.AuthenticatorData.Encode().Concat(SoftKey.Sha256(Encoding.UTF8.GetBytes(auth.ClientDataJson))).ToArray();
                Assert.True(publicKey.VerifySignature(signed, assertion.Signature));

                var secret = (HmacSecretAuthResponseModel)auth.ExtensionResponse["hmac-secret"];
                // The expected secret is computed here from the key's stored CredRandom for this
                // credential and the same salt. A 32-byte salt yields one output.
                Assert.Equal(SoftKey.Hmac(key.Credentials[Convert.ToBase64String(credentialId)].CredRandom, salt), secret.Secret1);
            }
        }

        [Fact]
        public void WrongPinIsRefused()
        {
            var key = new SoftKey("soft-2", pin: "1234");
            using (var manager = Manager(key))
            {
                // The credential ID and salt never matter here, because the PIN step fails before
                // the key looks at credentials. One wrong PIN takes the retry counter from 8 to 7.
                Assert.Throws<Fido2InvalidPinException>(() => manager.Authenticate(AuthParam(new byte[32], new byte[32]), Pin("9999")));
                Assert.Equal(7, key.PinRetries);
            }
        }

        [Fact]
        public void KeyWithoutPinAsksForOneAndSetPinSucceeds()
        {
            var key = new SoftKey("soft-3");
            using (var manager = Manager(key))
            {
                // The key has no PIN, so registering with a PIN is refused with ShouldSetPin,
                // which carries the device key. SetPin with a fresh KeyList then sets "4321"
                // through the setPin exchange. Registering with that PIN afterwards gives a
                // verified user.
                var ex = Assert.Throws<Fido2ShouldSetPinException>(() => manager.Register(RegParam(), Pin("4321")));
                Assert.True(manager.SetPin(new KeyList(), ex.DeviceKey));
                Assert.Equal("4321", key.Pin);
                Assert.True(manager.Register(RegParam(), Pin("4321")).AttestationObject.AuthenticatorData.UserIsVerified);
            }
        }

        [Fact]
        public void RequiredVerificationFailsWhenBuiltInUvIsBlockedAndNoPinIsSet()
        {
            using (var manager = Manager(new SoftKey("soft-uv", uvBlocked: true)))
            {
                var regParam = RegParam();
                regParam.CreationOptions.AuthenticatorSelection.UserVerification = UserVerificationRequirement.Required;
                // A uvBlocked key reports built-in verification but refuses it, and it has no PIN.
                // Required verification therefore has no way through, and Register throws
                // NotSupported.
                Assert.Throws<Fido2NotSupportedException>(() => manager.Register(regParam, null));
            }
        }

        [Fact]
        public void U2fKeyRegistersAndAuthenticatesThroughCtap1()
        {
            using (var manager = Manager(new SoftKey("soft-u2f", u2fOnly: true)))
            {
                var regParam = RegParam();
                // The U2F-only key's INIT reply lacks the CBOR capability bit, so registration
                // goes over MSG frames. UV is discouraged here, and extensions are removed for the
                // authenticate call.
                regParam.CreationOptions.AuthenticatorSelection.UserVerification = UserVerificationRequirement.Discouraged;
                var reg = manager.Register(regParam, null);
                Assert.Equal("fido-u2f", reg.AttestationObject.Format);
                var credential = reg.AttestationObject.AuthenticatorData.AttestationData;

                var authParam = AuthParam(credential.CredentialId, new byte[32]);
                authParam.RequestOptions.UserVerification = UserVerificationRequirement.Discouraged;
                authParam.RequestOptions.Extensions = null;
                var auth = manager.Authenticate(authParam, null);
                var signed = auth.AssertionResponse.AuthenticatorData.Encode().Concat(SoftKey.Sha256(Encoding.UTF8.GetBytes(auth.ClientDataJson))).ToArray();
                // The assertion is checked the same way as in CTAP2: the authenticator data
                // followed by the client data hash, verified with the public key from
                // registration.
                Assert.True(credential.PublicKey.VerifySignature(signed, auth.AssertionResponse.Signature));
            }
        }
    }
}
