/*
 * Builds a CTAP2 request frame of one command byte followed by the CBOR encoding of Data, or by
 * nothing when Data is null.
 */
using PeterO.Cbor;

using Misaria.Norterel.Fido2.Device.Ctap;

using System.IO;
using System.Linq;

namespace Misaria.Norterel.Fido2.Device.Telem
{
	public class CborPayloadRequestTelem : IRequestTelem
	{
		public CborPayloadRequestTelem()
		{

		}

		/// <summary>
		/// Copy constructor: Data is shared by reference with the parent, not re-encoded.
		/// </summary>
		public CborPayloadRequestTelem(CborPayloadRequestTelem parent)
		{
			this.Ctap2Command = parent.Ctap2Command;
			this.Data = parent.Data;
		}

		public Ctap2Commands Ctap2Command { get; set; }

		public CBORObject Data { get; set; }

		public virtual byte[] GetPayload()
		{
			MemoryStream ms = new MemoryStream();
			ms.WriteByte((byte)this.Ctap2Command);
			var dataBytes = this.Data == null ? new byte[0] : this.Data.EncodeToBytes();
			ms.Write(dataBytes, 0, dataBytes.Length);
			return ms.ToArray();
		}
	}
}
