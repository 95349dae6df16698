/*
 * Parses a raw CTAP reply: the first byte is the status code, and any remaining bytes are decoded
 * as a single CBOR item.
 */
using PeterO.Cbor;

using System.Linq;

namespace Misaria.Norterel.Fido2.Device.Telem
{
	public class CborCommandResponseTelem : ICtapResult
	{
		public byte ResultCode { get; set; }

		public CBORObject Response { get; set; }

		public void ReadByteArray(byte[] bytes)
		{
			this.ResultCode = bytes[0];
			if (bytes.Length > 1)
			{
				var suffixBytes = bytes.Skip(1).ToArray();
				this.Response = CBORObject.DecodeFromBytes(suffixBytes);
			}
		}
	}
}
