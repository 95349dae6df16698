/*
 * Implements the hmac-secret extension. At registration it forwards a bool flag when the
 * authenticator lists the extension and its AAGUID is not on the omit list, then reads back a
 * bool. At authentication it obtains a PIN-protocol shared secret, sends the encrypted salts with
 * a truncated HMAC, and stores the secret on the request model. GetAuthenticateResponseObject uses
 * that stored secret to decrypt the output, so the two calls must run in that order on the same
 * model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

using PeterO.Cbor;

using log4net;

using Misaria.Norterel.Fido2.Device;
using Misaria.Norterel.Fido2.Device.Ctap;
using Misaria.Norterel.Fido2.Device.Pin;

using Misaria.Norterel.Fido2.Utils.Cbor;
using Misaria.Norterel.Fido2.Utils.Encoding;

namespace Misaria.Norterel.Fido2.Extensions.Modules
{
	public class HmacSecretExtension : IFido2ExtensionModule
	{
		public const string ExtensionKey = "hmac-secret";
		static readonly ILog _Log = LogManager.GetLogger(nameof(HmacSecretExtension));

		/// <summary>
		/// Authenticators whose AAGUID matches one of these byte sequences exactly get no
		/// hmac-secret input at registration.
		/// </summary>
		static readonly byte[][] AaguidsToOmitExtensionsAtRegistration = new byte[][]
		{
			HexUtils.StringToBytes("42b4fb4a286643b29bf76c6669c2e5d3"),
		};

		public string ExtensionName => ExtensionKey;

		public CBORObject GetAuthenticateParameter(object extensionParameter, ICtapCommunicatable ctapCommunicator, IDeviceInfoProvider deviceInfoProvider,
			Network.Data.Ctap2AuthenticatorInfo authenticatorInfo)
		{
			if (extensionParameter == null || !(extensionParameter is HmacSecretAuthRequestModel))
				return null;

			// Skips the extension unless the device info lists it; a null info object or a null
			// extension list also counts as absent.
			if (authenticatorInfo?.Extensions?.Contains(ExtensionName) != true)
				return null;


			var reqModel = extensionParameter as HmacSecretAuthRequestModel;

			// 共有秘密取得
			var pinCommander = new PinV1Commander(ctapCommunicator);
			var sharedSecretInfo = pinCommander.GetSharedSecret();

			// Map keys 1, 2 and 3 are keyAgreement, saltEnc and saltAuth, following the CTAP2
			// hmac-secret input layout.
			var param = CBORObject.NewMap();

			// keyAgreement
			param.Add(1, sharedSecretInfo.KeyAgreement.ToCbor());

			// saltEnc
			List<byte> salts = new List<byte>();
			// The salts are concatenated, so the plaintext is 32 bytes for one salt or 64 bytes
			// for two.
			salts.AddRange(reqModel.Salt1);
			if(reqModel.Salt2 != null)
				salts.AddRange(reqModel.Salt2);
			var saltPlaneBytes = salts.ToArray();
			var saltEnc = PinCryptUtils.Crypt(sharedSecretInfo.Secret, saltPlaneBytes);
			param.Add(2, CBORObject.FromObject(saltEnc));

			// saltAuth
			byte[] hmacedData = null;
			using (HMACSHA256 hmac = new HMACSHA256(sharedSecretInfo.Secret))
			{
				// saltAuth is the first 16 bytes of an HMAC-SHA-256 over the encrypted salts,
				// keyed with the shared secret.
				hmacedData = hmac.ComputeHash(saltEnc).Take(16).ToArray();
			}
			param.Add(3, CBORObject.FromObject(hmacedData));

			// Kept on the model so GetAuthenticateResponseObject can decrypt the reply.
			reqModel.SharedSecret = sharedSecretInfo;
			return param;
		}

		public object GetAuthenticateResponseObject(object extensionParameter, CBORObject authenticateResult)
		{
			if (extensionParameter == null || !(extensionParameter is HmacSecretAuthRequestModel))
				return null;

			if (authenticateResult == null)
				return null;

			var reqModel = extensionParameter as HmacSecretAuthRequestModel;
			var encodedSalt = authenticateResult.GetByteArray();     // Encrypted salt(s)
			if (encodedSalt == null)
				return null;

			// Decrypt Salt(s)
			var decoded = PinCryptUtils.Decrypt(reqModel.SharedSecret.Secret, encodedSalt);
			if (decoded == null)
			{
				_Log.Warn("decoded is null.");
				throw new NullReferenceException("decoded is null.");
			}

			// The output length mirrors the request: 32 bytes means one salt was sent and 64 means
			// two. For example, 64 bytes split into bytes 0–31 and 32–63.
			if (decoded.Length != 32 && decoded.Length != 64)
			{
				throw new InvalidOperationException("decoded.Length is not 32,64.");
			}

			if (decoded.Length == 32)
			{
				return new HmacSecretAuthResponseModel(decoded);
			}
			else
			{
				return new HmacSecretAuthResponseModel(decoded.Take(32).ToArray(),
					decoded.Skip(32).Take(32).ToArray());
			}
		}

		/// <summary>
		/// Preflight
		/// </summary>
		/// <param name="extensionParameter">
		/// Expected to be the 'bool' value.
		/// </param>
		public CBORObject GetRegisterParameter(Data.DeviceRegisterParameter regPrm, object extensionParameter,
			ICtapCommunicatable ctapCommunicator, IDeviceInfoProvider deviceInfoProvider, Network.Data.Ctap2AuthenticatorInfo authenticatorInfo)
		{
			if (extensionParameter == null || !(extensionParameter is bool))
				return null;
			
			if (authenticatorInfo?.Extensions?.Contains(ExtensionName) != true)
				return null;

			if (authenticatorInfo != null && authenticatorInfo.Aaguid != null)
			{
				foreach (byte[] aaguidToOmit in AaguidsToOmitExtensionsAtRegistration)
				{
					if (aaguidToOmit.SequenceEqual(authenticatorInfo.Aaguid))
						return null;
				}
			}
			
			// Returns the caller's bool as CBOR, so a false value is sent as well.
			return CBORObject.FromObject(extensionParameter);
		}

		public object GetRegisterResponseObject(object extensionParameter, CBORObject registerResult)
		{
			if (extensionParameter == null || !(extensionParameter is bool))
				return null;

			if (registerResult == null)
				return null;

			// IsTrue yields true only for the CBOR true value.
			return registerResult.IsTrue;
		}
	}
}
