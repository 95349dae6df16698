/*
 * Runs the client side of PIN protocol version 1 against an authenticator over a CTAP
 * communicator. Every public operation starts with GetSharedSecret, which makes a fresh ECDH key
 * pair, asks the device for its key-agreement key and derives a 32-byte secret. The operation then
 * sends a ClientPIN request that carries the platform's fresh public key, retries up to three
 * times when the communicator throws Fido2RetryException, and turns CTAP result codes into
 * specific exceptions. PinCryptUtils performs the AES work with that secret, and SharedSecretInfo
 * carries the key and secret from the first step to the later ones.
 */
using log4net;
using PeterO.Cbor;
using Misaria.Norterel.Fido2.Device.Ctap;
using Misaria.Norterel.Fido2.Device.Hid;
using Misaria.Norterel.Fido2.Device.Pin.Data;
using Misaria.Norterel.Fido2.Device.Telem;
using Misaria.Norterel.Fido2.Network.Data;
using Misaria.Norterel.Fido2.Utils.Cbor;
using Misaria.Norterel.Fido2.Utils.Crypto;
using Misaria.Norterel.Fido2.Utils.Encoding;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Misaria.Norterel.Fido2.Device.Pin
{
    /// <summary>
    /// An instance holds only the communicator and the optional authenticator info. No secret is
    /// kept between calls, so the operations do not depend on each other or on call order.
    /// </summary>
    public class PinV1Commander
    {
        /// <summary>
        /// PIN protocol version
        /// </summary>
        public const int PinProtocolVersion = 1;

        static readonly ILog _Log = LogManager.GetLogger("PinV1Commander");
        ICtapCommunicatable ctapCommunicator;
        /// <summary>
        /// Set only by the third constructor. When it is null, the minimum PIN length is 4 and
        /// GetPinToken never raises Fido2PinResetRequiredException.
        /// </summary>
        Ctap2AuthenticatorInfo authenticatorInfo;

        public PinV1Commander(ICtapCommunicatable ctapCommunicator)
        {
            this.ctapCommunicator = ctapCommunicator;
        }

        /// <summary>
        /// Wraps the device parameter in a HidDeviceCtapCommunicator. Only with that communicator
        /// type can GetPinToken put a device key into Fido2PinResetRequiredException; with any
        /// other communicator the key is null.
        /// </summary>
        public PinV1Commander(IHidUsbDeviceParameter deviceParam) : this(new HidDeviceCtapCommunicator(deviceParam))
        {
        }

        public PinV1Commander(ICtapCommunicatable ctapCommunicator, Ctap2AuthenticatorInfo authenticatorInfo) : this(ctapCommunicator)
        {
            this.authenticatorInfo = authenticatorInfo;
        }

        /// <summary>
        /// Builds the per-operation secret in three steps: make a platform key pair, fetch the
        /// device's COSE key with GetKeyAgreement, then run ECDH and hash the result. Callers must
        /// send the returned KeyAgreement in their next request, because the device can derive the
        /// same secret only from that public key.
        /// </summary>
        internal SharedSecretInfo GetSharedSecret()
        {
            SharedSecretInfo secretInfo = new SharedSecretInfo();

            // A new P-256 key pair (BouncyCastle) is created on every call. The secret therefore
            // changes per operation, and a token must be decrypted with the secret from the same call.
            var curve = NistNamedCurves.GetByName("P-256");
            var keyGen = new ECKeyPairGenerator();
            // SecureRandom supplies the randomness for the private scalar, so every call gets an
            // unrelated key pair.
            keyGen.Init(new ECKeyGenerationParameters(new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H), new SecureRandom()));
            var platformKeyPair = keyGen.GenerateKeyPair();
            // The uncompressed point is 0x04, then X (32 bytes), then Y (32 bytes).
            // The Skip/Take offsets below depend on that layout.
            var pub = ((ECPublicKeyParameters)platformKeyPair.Public).Q.GetEncoded(false);
            // This COSE EC2 key is not sent in the GetKeyAgreement request below. Callers attach
            // it to their own requests as the platform's half of the exchange.
            EccKey keyAgreement = new EccKey()
            {
                KeyType = (int)CoseKeyType.EC2,
                Algorithm = Algorithm.ECDH_ES_HKDF256,
                Crv = (int)CoseCurve.P256,
                X = pub.Skip(1).Take(32).ToArray(),
                Y = pub.Skip(1 + 32).Take(32).ToArray(),
            };

            secretInfo.KeyAgreement = keyAgreement;

            CborPayloadRequestTelem getKaTelem = new CborPayloadRequestTelem();
            getKaTelem.Ctap2Command = Ctap2Commands.ClientPIN;
            getKaTelem.Data = new PinV1RequestData()
            {
                PinProtocol = PinProtocolVersion,
                SubCommand = PinV1Command.GetKeyAgreement
            }.ToCbor();
            // One counter covers both kinds of failure, transport retries and unreadable
            // responses, so together they allow three retries and four sends. Example: one
            // Fido2RetryException and then two bad responses leave loop at 3, and the next failure
            // of either kind is rethrown.
            int loop = 0;
            CborCommandResponseTelem getKaResTelem;
            byte[] y = null;
            byte[] x = null;
            while (true)
            {
                try
                {
                    getKaResTelem = this.ctapCommunicator.SendCtapAndReceive(getKaTelem, true);
                }
                catch (Fido2RetryException)
                {
                    if (loop < 3)
                    {
                        loop++;
                        _Log.Debug($"retry....({loop}/3)");
                        continue;
                    }
                    throw;
                }

                // A result code is never retried: any code other than Success ends the loop with
                // an exception.
                var getKaResCode = getKaResTelem.GetCtapResult();
                if (getKaResCode == CtapResult.Success)
                {
                    try
                    {
                        // Response key 1 holds the device's COSE key. Label -2 is its X coordinate
                        // and label -3 is its Y coordinate.
                        var responseCbor = getKaResTelem.Response[CBORObject.FromObject(PinV1Result.KeyAgreement)];
                        x = responseCbor[CBORObject.FromObject(-2)].GetByteArray();
                        y = responseCbor[CBORObject.FromObject(-3)].GetByteArray();
                        break;
                    }
                    catch (Exception ex)
                    {
                        if (loop < 3)
                        {
                            loop++;
                            _Log.Debug($"bad cbor response? retry....({loop}/3)");
                            continue;
                        }
                        throw;
                    }
                }
                else if (getKaResCode == CtapResult.Ctap2ErrPinBlocked)
                {
                    throw new Fido2PinBlockedException("Pin blocked.");
                }
                // The request bytes are logged only on this failure path. The exception carries
                // the CTAP code so callers can inspect it.
                _Log.Debug($"send cbor:{HexUtils.BytesToString(getKaTelem.Data.EncodeToBytes())}");
                throw new Fido2CtapResultException("ResultCode isn't Ok. " + getKaResCode.ToString() + "(" + getKaResTelem?.ResultCode.ToString() + ")/" + getKaResTelem?.Response, getKaResCode);
            }

            // pubkey export
            List<byte> pubkey = new List<byte>();
            // 0x04 goes in front of X and Y so the device key is an uncompressed SEC1 point.
            // X and Y must each be 32 bytes or the point does not decode.
            pubkey.Add(0x04);
            pubkey.AddRange(x);
            pubkey.AddRange(y);

            // ecdh
            // The secret is the SHA-256 hash of the shared X coordinate left-padded to 32 bytes,
            // which gives 32 bytes. That size matches the 256-bit AES key set in GetAes.
            var sharedX = EcdhUtils.GetEcdh(((ECPrivateKeyParameters)platformKeyPair.Private).D.ToByteArrayUnsigned(), pubkey.ToArray());
            // Example: if ECDH returns 31 bytes, one zero byte is put in front before hashing. A
            // 32-byte result gets an empty prefix. A result longer than 32 bytes would make the
            // array size negative, and C# throws OverflowException for that.
            secretInfo.Secret = Fido2HashUtils.BytesToHash(new byte[32 - sharedX.Length].Concat(sharedX).ToArray());
            return secretInfo;
        }

        /// <summary>
        /// Gets the PIN-UV auth token.
        /// </summary>
        /// <param name="pin">The PIN.</param>
        /// <returns>PIN-UV auth token.</returns>
        /// <exception cref="Fido2CtapResultException">If the return code of authenticator isn't 0x00.</exception>
        public byte[] GetPinToken(string pin)
        {
            // Step.1 call getSharedSecret
            var secretInfo = GetSharedSecret();

            // Step.2, 3
            var hashed = Fido2HashUtils.BytesToHash(System.Text.Encoding.UTF8.GetBytes(pin));
            // The 32-byte hash is encrypted whole, with no padding. In CBC the first output block
            // depends only on the first input block, so Take(16) equals encrypting the left 16
            // bytes of the hash.
            var encrypted = PinCryptUtils.Crypt(secretInfo.Secret, hashed).Take(16).ToArray();

            CborPayloadHidRequestTelem pinTokenTelem = new CborPayloadHidRequestTelem();
            pinTokenTelem.Ctap2Command = Ctap2Commands.ClientPIN;
            pinTokenTelem.Data = new PinV1RequestData()
            {
                PinProtocol = PinProtocolVersion,
                SubCommand = PinV1Command.GetPinToken,
                KeyAgreement = secretInfo.KeyAgreement,
                PinHashEnc = encrypted
            }.ToCbor();
            // Only Fido2RetryException leads to a resend, at most three times. Any other exception
            // from the communicator propagates at once.
            int loop = 0;
            CborCommandResponseTelem pinTokenRes;
            while (true)
            {
                try
                {
                    pinTokenRes = this.ctapCommunicator.SendCtapAndReceive(pinTokenTelem, true);
                }
                catch (Fido2RetryException)
                {
                    if (loop < 3)
                    {
                        loop++;
                        _Log.Debug($"Result is Ctap2ErrKeepaliveCancel. retry....({loop}/3)");
                        continue;
                    }
                    throw;
                }
                break;
            }

            var pinTokenCode = pinTokenRes.GetCtapResult();
            if (pinTokenCode != CtapResult.Success)
            {
                // This check must come before the general PinInvalid branch; without that order a
                // forced change would surface as an ordinary invalid PIN. Because of the as-cast,
                // devKey is null when the communicator is not a HidDeviceCtapCommunicator.
                if (pinTokenCode == CtapResult.Ctap2ErrPinInvalid &&
                    authenticatorInfo != null && authenticatorInfo.ForcePinChange)
                {
                    var devKey = ((ctapCommunicator as HidDeviceCtapCommunicator)?.DeviceKey);
                    throw new Fido2PinResetRequiredException("pin reset required.", devKey);
                }
                // Both a wrong PIN and a rejected PIN auth are reported to the caller as
                // Fido2InvalidPinException.
                if (pinTokenCode == CtapResult.Ctap2ErrPinInvalid ||
                    pinTokenCode == CtapResult.Ctap2ErrPinAuthInvalid)
                {
                    throw new Fido2InvalidPinException("Invalid pin.");
                }
                else if (pinTokenCode == CtapResult.Ctap2ErrPinAuthBlocked)
                {
                    throw new Fido2PinAuthBlockedException("Pin auth is blocked.");
                }
                else if (pinTokenCode == CtapResult.Ctap2ErrPinBlocked)
                {
                    throw new Fido2PinBlockedException("Pin is blocked.");
                }
                throw new Fido2CtapResultException("ResultCode isn't Ok. " + pinTokenCode.ToString() + "(" + pinTokenRes?.ResultCode.ToString() + ")/" + pinTokenRes?.Response,
                    pinTokenCode);
            }
            var responseCbor = pinTokenRes.Response;

            // Step.4 decrypt
            var encToken = responseCbor[CBORObject.FromObject(PinV1Result.PinUvAuthToken)].GetByteArray();
            // Only the secret from this same call can decrypt the token. With no padding, the
            // token length must be a multiple of 16 or the decryptor throws.
            return PinCryptUtils.Decrypt(secretInfo.Secret, encToken);
        }

        /// <summary>
        /// Gets the PIN/UV auth token using uv with permissions.
        /// </summary>
        /// <returns>The PIN/UV auth token using UV with permissions.</returns>
        /// <param name="permissions">Permissions.</param>
        /// <param name="rpId">Rp identifier.</param>
        /// <exception cref="Fido2CtapResultException">If the return code from authenticator isn't 0x00.</exception>
        public byte[] GetPinUvAuthTokenUsingUvWithPermissions(uint permissions, string rpId = null)
        {
            _Log.Debug("GetPinUvAuthTokenUsingUvWithPermissions started.");
            var secretInfo = GetSharedSecret();

            CborPayloadHidRequestTelem pinTokenTelem = new CborPayloadHidRequestTelem();
            pinTokenTelem.Ctap2Command = Ctap2Commands.ClientPIN;
            // No PIN hash is sent, because the device verifies the user itself. The request
            // carries the permissions bit mask and the optional rpId along with the fresh key.
            pinTokenTelem.Data = new PinV1RequestData()
            {
                PinProtocol = PinProtocolVersion,
                SubCommand = PinV1Command.GetPinUvAuthTokenUsingUvWithPermissions,
                KeyAgreement = secretInfo.KeyAgreement,
                Permissions = permissions,
                RpId = rpId
            }.ToCbor();
            int loop = 0;
            // The finally block only logs the end of the call. It runs after a return and after
            // any exception, including those from the retry loop.
            try
            {
                CborCommandResponseTelem pinTokenRes;
                while (true)
                {
                    try
                    {
                        pinTokenRes = this.ctapCommunicator.SendCtapAndReceive(pinTokenTelem, true);
                        break;
                    }
                    catch (Fido2RetryException)
                    {
                        if (loop < 3)
                        {
                            loop++;
                            _Log.Debug($"Result is Ctap2ErrKeepaliveCancel. retry....({loop}/3)");
                            continue;
                        }
                        throw;
                    }
                }

                var pinTokenCode = pinTokenRes.GetCtapResult();

                if (pinTokenCode != CtapResult.Success)
                {
                    // Invalid parameter and unauthorized permission keep their CTAP code in
                    // Fido2CtapResultException. Both OperationDenied and UvInvalid become
                    // Fido2UserVerificationException.
                    if (pinTokenCode == CtapResult.Ctap1ErrInvalidParameter)
                    {
                        throw new Fido2CtapResultException("Invalid parameter.", pinTokenCode);
                    }
                    else if (pinTokenCode == CtapResult.Ctap2ErrUnauthorizedPermission)
                    {
                        throw new Fido2CtapResultException("Unauthorized permission.", pinTokenCode);
                    }
                    else if (pinTokenCode == CtapResult.Ctap2ErrNotAllowed)
                    {
                        throw new Fido2CtapResultException("UV not allowed.", pinTokenCode);
                    }
                    else if (pinTokenCode == CtapResult.Ctap2ErrUvBlocked)
                    {
                        throw new Fido2UserVerificationBlockedException("Uv is blocked.");
                    }
                    else if (pinTokenCode == CtapResult.Ctap2ErrOperationDenied ||
                        pinTokenCode == CtapResult.Ctap2ErrUvInvalid)
                    {
                        throw new Fido2UserVerificationException("User verification failed.");
                    }
                    throw new Fido2CtapResultException("ResultCode isn't Ok. " + pinTokenCode.ToString() + "(" + pinTokenRes?.ResultCode.ToString() + ")/" + pinTokenRes?.Response,
                        pinTokenCode);
                }
                var responseCbor = pinTokenRes.Response;

                var encToken = responseCbor[CBORObject.FromObject(PinV1Result.PinUvAuthToken)].GetByteArray();
                return PinCryptUtils.Decrypt(secretInfo.Secret, encToken);
            }
            finally
            {
                _Log.Debug("GetPinUvAuthTokenUsingUvWithPermissions finished.");
            }
        }

        /// <summary>
        /// Gets the PIN/UV auth token using pin with permissions.
        /// </summary>
        /// <returns>The PIN/UV auth token using pin with permissions.</returns>
        /// <param name="pin">Pin.</param>
        /// <param name="permissions">Permissions.</param>
        /// <param name="rpId">Rp identifier.</param>
        /// <exception cref="Fido2CtapResultException">If the return code from authenticator isn't 0x00.</exception>
        /// <exception cref="Fido2InvalidPinException">If pin is invalid.</exception>
        /// <exception cref="Fido2PinAuthBlockedException">If pin auth is blocked.</exception>
        /// <exception cref="Fido2PinBlockedException">If pin is blocked.</exception>
        /// <exception cref="Fido2PinResetRequiredException">If pin reset required.</exception>
        public byte[] GetPinUvAuthTokenUsingPinWithPermissions(string pin, uint permissions, string rpId = null)
        {
            _Log.Debug("GetPinUvAuthTokenUsingPinWithPermissions started.");
            var secretInfo = GetSharedSecret();

            // Step.2, 3
            var hashed = Fido2HashUtils.BytesToHash(System.Text.Encoding.UTF8.GetBytes(pin));
            // Same 16-byte encrypted PIN hash as in GetPinToken.
            var encrypted = PinCryptUtils.Crypt(secretInfo.Secret, hashed).Take(16).ToArray();

            CborPayloadHidRequestTelem pinTokenTelem = new CborPayloadHidRequestTelem();
            pinTokenTelem.Ctap2Command = Ctap2Commands.ClientPIN;
            pinTokenTelem.Data = new PinV1RequestData()
            {
                PinProtocol = PinProtocolVersion,
                SubCommand = PinV1Command.GetPinUvAuthTokenUsingPinWithPermissions,
                KeyAgreement = secretInfo.KeyAgreement,
                Permissions = permissions,
                PinHashEnc = encrypted,
                RpId = rpId
            }.ToCbor();
            int loop = 0;
            try
            {
                CborCommandResponseTelem pinTokenRes;
                while (true)
                {
                    try
                    {
                        pinTokenRes = this.ctapCommunicator.SendCtapAndReceive(pinTokenTelem, true);
                        break;
                    }
                    catch (Fido2RetryException)
                    {
                        if (loop < 3)
                        {
                            loop++;
                            _Log.Debug($"Result is Ctap2ErrKeepaliveCancel. retry....({loop}/3)");
                            continue;
                        }
                        throw;
                    }
                }

                var pinTokenCode = pinTokenRes.GetCtapResult();

                if (pinTokenCode != CtapResult.Success)
                {
                    // Unlike the UV variant, these two codes become ArgumentException and carry no
                    // CTAP code, so a handler that catches Fido2CtapResultException does not see
                    // them.
                    if (pinTokenCode == CtapResult.Ctap1ErrInvalidParameter)
                    {
                        throw new ArgumentException("Invalid parameter.");
                    }
                    else if (pinTokenCode == CtapResult.Ctap2ErrUnauthorizedPermission)
                    {
                        throw new ArgumentException("Unauthorized permission.");
                    }
                    else if (pinTokenCode == CtapResult.Ctap2ErrPinInvalid)
                    {
                        // Ctap2ErrPinAuthInvalid has no branch here, so it reaches the generic
                        // Fido2CtapResultException instead of Fido2InvalidPinException.
                        throw new Fido2InvalidPinException("Invalid pin.");
                    }
                    else if (pinTokenCode == CtapResult.Ctap2ErrPinAuthBlocked)
                    {
                        throw new Fido2PinAuthBlockedException("Pin auth is blocked.");
                    }
                    else if (pinTokenCode == CtapResult.Ctap2ErrPinBlocked)
                    {
                        throw new Fido2PinBlockedException("Pin is blocked.");
                    }
                    else if (pinTokenCode == CtapResult.Ctap2ErrPinPolicyViolation)
                    {
                        // A policy violation is reported as a required PIN reset. No device key is
                        // passed, unlike the ForcePinChange path in GetPinToken.
                        throw new Fido2PinResetRequiredException("force Pin Change.");
                    }
                    throw new Fido2CtapResultException("ResultCode isn't Ok. " + pinTokenCode.ToString() + "(" + pinTokenRes?.ResultCode.ToString() + ")/" + pinTokenRes?.Response,
                        pinTokenCode);
                }
                var responseCbor = pinTokenRes.Response;

                var encToken = responseCbor[CBORObject.FromObject(PinV1Result.PinUvAuthToken)].GetByteArray();
                return PinCryptUtils.Decrypt(secretInfo.Secret, encToken);
            }
            finally
            {
                _Log.Debug("GetPinUvAuthTokenUsingPinWithPermissions finished.");
            }
        }

        public void GetPinRetries()
        {
            throw new NotImplementedException("not implements.");
        }

        /// <summary>
        /// Gets the uv retries.
        /// </summary>
        /// <returns>The uv retries.</returns>
        /// <exception cref="Fido2CtapResultException">If the return code from authenticator isn't 0x00.</exception>
        public int GetUvRetries()
        {
            var secretInfo = GetSharedSecret();

            CborPayloadHidRequestTelem pinTokenTelem = new CborPayloadHidRequestTelem();
            pinTokenTelem.Ctap2Command = Ctap2Commands.ClientPIN;
            // Only the sub-command and the fresh platform key are sent; this request carries no
            // PIN data or auth param.
            pinTokenTelem.Data = new PinV1RequestData()
            {
                PinProtocol = PinProtocolVersion,
                SubCommand = PinV1Command.GetUvRetries,
                KeyAgreement = secretInfo.KeyAgreement
            }.ToCbor();
            int loop = 0;
            CborCommandResponseTelem res;
            while (true)
            {
                try
                {
                    res = this.ctapCommunicator.SendCtapAndReceive(pinTokenTelem, true);
                }
                catch (Fido2RetryException)
                {
                    if (loop < 3)
                    {
                        loop++;
                        _Log.Debug($"Result is Ctap2ErrKeepaliveCancel. retry....({loop}/3)");
                        continue;
                    }
                    throw;
                }
                break;
            }

            var code = res.GetCtapResult();
            if (code != CtapResult.Success)
            {
                throw new Fido2CtapResultException("ResultCode isn't Ok. " + code.ToString() + "(" + res?.ResultCode.ToString() + ")/" + res?.Response,
                    code);
            }
            // Returns the integer stored under response key 5. Any result code other than Success
            // throws Fido2CtapResultException and is not retried.
            return res.Response.GetInt(5);
        }

        public bool SetPin(string pin)
        {
            // Starts at 4 and is raised or lowered only by a positive MinPinLength. The check
            // counts characters. ConvertPinBinary then applies its own floor of 4 characters, so
            // MinPinLength 3 with "abc" passes here but fails there, with a minimum of 4.
            int minPinSize = 4;
            if (authenticatorInfo != null && authenticatorInfo.MinPinLength > 0)
            {
                minPinSize = authenticatorInfo.MinPinLength;
            }
            // The null check comes before pin.Length, which would otherwise throw
            // NullReferenceException.
            if (pin == null)
            {
                throw new ArgumentException("pin is null.");
            }
            if (pin.Length < minPinSize)
            {
                throw new Fido2PinTooShortException("pin length is too short.", minPinSize);
            }

            // https://fidoalliance.org/specs/fido-v2.0-rd-20170927/fido-client-to-authenticator-protocol-v2.0-rd-20170927.html#pinProtocolv1-setPin-flow
            var pinBinary = ConvertPinBinary(pin);
            var secretInfo = GetSharedSecret();
            // The PIN padded to 64 bytes encrypts to 64 bytes, four AES blocks. All of it is sent,
            // with no truncation.
            var encPin = PinCryptUtils.Crypt(secretInfo.Secret, pinBinary);
            byte[] auth = null;
            using (HMACSHA256 crypt = new HMACSHA256(secretInfo.Secret))
            {
                // The HMAC covers the whole 64-byte ciphertext and is keyed with the same shared
                // secret. Only its first 16 bytes are sent as the auth param.
                auth = crypt.ComputeHash(encPin).Take(16).ToArray();
            }

            CborPayloadHidRequestTelem pinTokenTelem = new CborPayloadHidRequestTelem();
            pinTokenTelem.Ctap2Command = Ctap2Commands.ClientPIN;
            pinTokenTelem.Data = new PinV1RequestData()
            {
                PinProtocol = PinProtocolVersion,
                SubCommand = PinV1Command.SetPin,
                KeyAgreement = secretInfo.KeyAgreement,
                NewPinEnc = encPin,
                PinUvAuthParam = auth
            }.ToCbor();
            int loop = 0;
            CborCommandResponseTelem res;
            while (true)
            {
                try
                {
                    res = this.ctapCommunicator.SendCtapAndReceive(pinTokenTelem, true);
                }
                catch (Fido2RetryException)
                {
                    if (loop < 3)
                    {
                        loop++;
                        _Log.Debug($"Result is Ctap2ErrKeepaliveCancel. retry....({loop}/3)");
                        continue;
                    }
                    throw;
                }
                break;
            }

            var code = res.GetCtapResult();
            // True is returned only on Success, and every other code throws, so the method never
            // returns false. Codes not listed, such as PinBlocked, end as a generic
            // Fido2Exception.
            switch (code)
            {
                case CtapResult.Ctap2ErrPinInvalid:
                case CtapResult.Ctap2ErrPinAuthInvalid:
                    throw new Fido2InvalidPinException("Invalid pin.");
                case CtapResult.Ctap2ErrPinPolicyViolation:
                    throw new Fido2PinPolicyViolationException("pin policy violation.");
                case CtapResult.Success:
                    return true;
                default:
                    throw new Fido2Exception("Unknown error. CtapResult:" + code.ToString());
            }
        }

        public bool ChangePin(string oldPin, string newPin)
        {
            // The length rules apply only to newPin. oldPin gets no check, so a null value reaches
            // Encoding.UTF8.GetBytes, which throws ArgumentNullException.
            int minPinSize = 4;
            if (authenticatorInfo != null && authenticatorInfo.MinPinLength > 0)
            {
                minPinSize = authenticatorInfo.MinPinLength;
            }
            if (newPin == null)
            {
                throw new ArgumentException("newPin is null.");
            }
            if (newPin.Length < minPinSize)
            {
                throw new Fido2PinTooShortException("newPin length is too short.", minPinSize);
            }

            // https://fidoalliance.org/specs/fido-v2.0-rd-20170927/fido-client-to-authenticator-protocol-v2.0-rd-20170927.html#pinProtocolv1-changePIN-flow
            // 1) new pin encrypt
            var newPinBinary = ConvertPinBinary(newPin);
            var secretInfo = GetSharedSecret();
            // Gives a 64-byte ciphertext, the same as in SetPin.
            var newEncPin = PinCryptUtils.Crypt(secretInfo.Secret, newPinBinary);

            // 2) hash(old pin)
            byte[] oldPinBinary = System.Text.Encoding.UTF8.GetBytes(oldPin);
            byte[] oldPinHashed;
            using (var hash = SHA256.Create())
            {
                // Only the first 16 bytes of the SHA-256 hash are encrypted, one block, giving a
                // 16-byte PinHashEnc.
                oldPinHashed = PinCryptUtils.Crypt(secretInfo.Secret, hash.ComputeHash(oldPinBinary).Take(16).ToArray());
            }

            // 3) auth
            byte[] auth = null;
            using (HMACSHA256 crypt = new HMACSHA256(secretInfo.Secret))
            {
                // The MAC input is the 64-byte new-PIN ciphertext followed by the 16-byte old-PIN
                // ciphertext, 80 bytes in all. Any other order gives a different MAC from the one
                // computed over these fields in this order.
                byte[] concat = (newEncPin.Concat(oldPinHashed)).ToArray();
                auth = crypt.ComputeHash(concat).Take(16).ToArray();
            }

            CborPayloadHidRequestTelem pinTokenTelem = new CborPayloadHidRequestTelem();
            pinTokenTelem.Ctap2Command = Ctap2Commands.ClientPIN;
            pinTokenTelem.Data = new PinV1RequestData()
            {
                PinProtocol = PinProtocolVersion,
                SubCommand = PinV1Command.ChangePin,
                KeyAgreement = secretInfo.KeyAgreement,
                NewPinEnc = newEncPin,
                PinHashEnc = oldPinHashed,
                PinUvAuthParam = auth
            }.ToCbor();
            int loop = 0;
            CborCommandResponseTelem res;
            while (true)
            {
                try
                {
                    res = this.ctapCommunicator.SendCtapAndReceive(pinTokenTelem, true);
                }
                catch (Fido2RetryException)
                {
                    if (loop < 3)
                    {
                        loop++;
                        _Log.Debug($"Result is Ctap2ErrKeepaliveCancel. retry....({loop}/3)");
                        continue;
                    }
                    throw;
                }
                break;
            }

            var code = res.GetCtapResult();
            // Unlike SetPin, the blocked states get their own exceptions here. Any other failing
            // code still ends as a generic Fido2Exception.
            switch (code)
            {
                case CtapResult.Ctap2ErrPinInvalid:
                case CtapResult.Ctap2ErrPinAuthInvalid:
                    throw new Fido2InvalidPinException("Invalid pin.");
                case CtapResult.Ctap2ErrPinPolicyViolation:
                    throw new Fido2PinPolicyViolationException("pin policy violation.");
                case CtapResult.Ctap2ErrPinAuthBlocked:
                    throw new Fido2PinAuthBlockedException("Pin auth is blocked.");
                case CtapResult.Ctap2ErrPinBlocked:
                    throw new Fido2PinBlockedException("Pin is blocked.");
                case CtapResult.Success:
                    return true;
                default:
                    throw new Fido2Exception("Unknown error. CtapResult:" + code.ToString());
            }
        }

        /// <summary>
        /// Turns a PIN into the 64-byte block that SetPin and ChangePin encrypt. A null PIN throws
        /// ArgumentException; the lower limit counts characters and the upper limit counts UTF-8
        /// bytes. Example: "1234" gives 4 bytes followed by 60 zero bytes. A 2-character PIN such
        /// as "ää" is rejected even though it is 4 bytes long. The cap of 63 bytes leaves at least
        /// one trailing zero byte. The length of 64 is a multiple of 16, which the unpadded cipher
        /// needs.
        /// </summary>
        private byte[] ConvertPinBinary(string pin)
        {
            if (pin == null)
            {
                throw new ArgumentException("pin is null.");
            }
            if (pin.Length < 4)
            {
                throw new Fido2PinTooShortException("pin must be >= 4 characters.", 4);
            }
            var pinBin = new List<byte>();
            pinBin.AddRange(Encoding.UTF8.GetBytes(pin));
            if (pinBin.Count() > 63)
            {
                throw new Fido2PinTooLongException("pinBin must be <= 63 bytes.", 63);

            }
            while (pinBin.Count() < 64)
            {
                pinBin.Add(0x00);
            }
            return pinBin.ToArray();
        }
    }

    /// <summary>
    /// Carries the platform's public COSE key together with the secret derived from its private
    /// half. Both must come from the same GetSharedSecret call.
    /// </summary>
    internal class SharedSecretInfo
    {
        public EccKey KeyAgreement { get; set; }
        public byte[] Secret { get; set; }
    }

    /// <summary>
    /// AES-256 in CBC mode with no padding, used both to encrypt PIN data and to decrypt tokens.
    /// Every call shares one static 16-byte IV array, so changing its bytes would change every
    /// later Crypt and Decrypt.
    /// </summary>
    public static class PinCryptUtils
    {
        static readonly byte[] IV = new byte[16];
        /// <summary>
        /// The input length must be a multiple of 16, or TransformFinalBlock throws
        /// CryptographicException. The output has the same length as the input.
        /// </summary>
        public static byte[] Crypt(byte[] key, byte[] telem)
        {
            return Crypt(key, telem, IV);
        }

        static byte[] Crypt(byte[] key, byte[] telem, byte[] iv)
        {
            using (var aes = GetAes(key, iv))
            {
                return aes.CreateEncryptor().TransformFinalBlock(telem, 0, telem.Length);
            }
        }
        /// <summary>
        /// Reverses Crypt with the same key and IV. Ciphertext made with a secret from another call
        /// decrypts to unrelated bytes and raises no error.
        /// </summary>
        public static byte[] Decrypt(byte[] key, byte[] telem)
        {
            return Decrypt(key, telem, IV);
        }

        static byte[] Decrypt(byte[] key, byte[] telem, byte[] iv)
        {
            using (var aes = GetAes(key, iv))
            {
                return aes.CreateDecryptor().TransformFinalBlock(telem, 0, telem.Length);
            }
        }

        /// <summary>
        /// The key must be 32 bytes to match KeySize 256; a SHA-256 hash like the shared secret has
        /// that length. The caller owns the returned instance and disposes of it with using.
        /// </summary>
        static Aes GetAes(byte[] key, byte[] iv)
        {
            var aes = Aes.Create();
            aes.KeySize = 256;
            aes.BlockSize = 128;
            aes.Mode = CipherMode.CBC;
            aes.IV = iv;
            aes.Key = key;
            aes.Padding = PaddingMode.None;
            return aes;
        }
    }
}
