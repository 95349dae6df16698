/*
 * Holds values read from a CBOR map with aaguid, dpk, scope and nonce keys. FromCbor copies each
 * key into the matching property through the GetByteArray and GetInt extension helpers.
 */
using PeterO.Cbor;
using Misaria.Norterel.Fido2.Utils.Cbor;

namespace Misaria.Norterel.Fido2.Extensions.Modules
{
	public class DevicePublicKeyAuthResponseModel
	{
		public DevicePublicKeyAuthResponseModel()
		{

		}

		public byte[] Aaguid { get; set; }

		public byte[] Dpk { get; set; }

		public int Scope { get; set; }

		public byte[] Nonce { get; set; }

		public static DevicePublicKeyAuthResponseModel FromCbor(CBORObject cbor)
		{
			return new DevicePublicKeyAuthResponseModel()
			{
				Aaguid = cbor.GetByteArray("aaguid"),
				Dpk = cbor.GetByteArray("dpk"),
				Scope = cbor.GetInt("scope"),
				Nonce = cbor.GetByteArray("nonce"),
			};
		}
	}
}
